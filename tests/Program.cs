using System.Threading;
using Xunit.Runner.InProc.SystemConsole;

namespace Earth3D.Tests
{
	static class Program
	{
		/// <summary>
		/// The runner's own start, with a pause at the end: Mono crashes at exit when the runner's last
		/// thread-pool work (its wait for leftover threads) is still starting up.
		/// </summary>
		static int Main(string[] args)
		{
			int result = ConsoleRunner.Run(args).GetAwaiter().GetResult();
			Thread.Sleep(500);
			return result;
		}
	}
}
