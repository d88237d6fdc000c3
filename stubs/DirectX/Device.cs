// Stand-in for Managed DirectX (Microsoft.DirectX.Direct3D): a plain device, not a renderer. It keeps a
// back buffer the size of the window's client area, fills viewports on Clear, outlines the triangles it
// is given and shows the back buffer on Present. Render states, lights, textures and stencil only keep
// their values, but for a blend that leaves the colour as it is. Only the members that Earth 3D calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
	/// <summary>
	/// Constructing a Device makes a back buffer from the window's client size and hooks the
	/// window's Resize event. A resize to a new non-zero size replaces the buffer, resets Viewport
	/// to cover it and raises DeviceReset. Clear, Outline and Font.DrawText all draw through Paint,
	/// and Present copies the result to the window.
	/// </summary>
	public enum DeviceType { Hardware }
	public enum CreateFlags { SoftwareVertexProcessing, HardwareVertexProcessing }
	public enum Format { Unknown }
	public enum SwapEffect { Discard }
	public enum DepthFormat { D24S8 }
	public enum PresentInterval { Immediate }
	public enum LightType { Directional }
	public enum BackBufferType { Mono }
	public enum PrimitiveType { TriangleList, TriangleStrip }
	public enum ShadeMode { Flat, Gouraud }
	public enum Blend { Zero, One, SourceAlpha, InvSourceAlpha }
	public enum Compare { Always, LessEqual }
	public enum StencilOperation { Keep, Increment, Decrement }
	public enum Cull { None, Clockwise, CounterClockwise }
	public enum TextureArgument { Diffuse, TFactor }
	public enum TextureOperation { Modulate }
	[Flags] public enum ClearFlags { Target = 1, ZBuffer = 2, Stencil = 4 }
	[Flags] public enum VertexFormats { Position = 2, Transformed = 4, Diffuse = 64 }

	public class PresentParameters
	{
		public Format BackBufferFormat { get; set; }
		public SwapEffect SwapEffect { get; set; }
		public bool Windowed { get; set; }
		public bool EnableAutoDepthStencil { get; set; }
		public DepthFormat AutoDepthStencilFormat { get; set; }
		public PresentInterval PresentationInterval { get; set; }
	}

	public static class Manager
	{
		public static AdapterList Adapters { get; } = new AdapterList();
		/// <summary>
		/// The same fixed answers come back for any adapter and device type, where Direct3D queries
		/// the hardware.
		/// </summary>
		public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) { return new Caps(); }
	}

	public class AdapterList { public AdapterInformation Default { get; } = new AdapterInformation(); }
	public class AdapterInformation { public int Adapter { get { return 0; } } }

	/// <summary>
	/// Answers hardware transform and lighting, and two-sided stencil.
	/// </summary>
	public class Caps
	{
		public DeviceCaps DeviceCaps { get; } = new DeviceCaps();
		public StencilCaps StencilCaps { get; } = new StencilCaps();
	}
	public class DeviceCaps { public bool SupportsHardwareTransformAndLight { get { return true; } } }
	public class StencilCaps { public bool SupportsTwoSided { get { return true; } } }

	public struct Viewport
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public float MinZ { get; set; }
		public float MaxZ { get; set; }
	}

	public class Light
	{
		public LightType Type { get; set; }
		public Vector3 Direction { get; set; }
		public Color Diffuse { get; set; }
		public Color Specular { get; set; }
		public bool Enabled { get; set; }
	}

	public class Transforms
	{
		public Matrix World { get; set; } = Matrix.Identity;
		public Matrix View { get; set; } = Matrix.Identity;
		public Matrix Projection { get; set; } = Matrix.Identity;
	}

	public class RenderStates
	{
		public bool ZBufferEnable { get; set; }
		public bool ZBufferWriteEnable { get; set; }
		public bool Lighting { get; set; }
		public bool SpecularEnable { get; set; }
		public bool DitherEnable { get; set; }
		public Color Ambient { get; set; }
		public ShadeMode ShadeMode { get; set; }
		public Cull CullMode { get; set; }
		public bool AlphaBlendEnable { get; set; }
		public Blend SourceBlend { get; set; }
		public Blend DestinationBlend { get; set; }
		public bool StencilEnable { get; set; }
		public Compare StencilFunction { get; set; }
		public StencilOperation StencilZBufferFail { get; set; }
		public StencilOperation StencilFail { get; set; }
		public StencilOperation StencilPass { get; set; }
		public int ReferenceStencil { get; set; }
		public int StencilMask { get; set; }
		public int StencilWriteMask { get; set; }
		public bool TwoSidedStencilMode { get; set; }
		public Compare CounterClockwiseStencilFunction { get; set; }
		public StencilOperation CounterClockwiseStencilZBufferFail { get; set; }
		public StencilOperation CounterClockwiseStencilFail { get; set; }
		public StencilOperation CounterClockwiseStencilPass { get; set; }
	}

	public class TextureStage
	{
		public TextureArgument ColorArgument1 { get; set; }
		public TextureArgument ColorArgument2 { get; set; }
		public TextureOperation ColorOperation { get; set; }
		public TextureArgument AlphaArgument1 { get; set; }
		public TextureArgument AlphaArgument2 { get; set; }
		public TextureOperation AlphaOperation { get; set; }
	}

	public class Surface : IDisposable
	{
		internal Surface(Size size) { Description = new SurfaceDescription { Width = size.Width, Height = size.Height }; }
		public SurfaceDescription Description { get; }
		public void Dispose() { }
	}

	public class SurfaceDescription
	{
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class Device
	{
		readonly Control window;
		Bitmap backBuffer;
		VertexBuffer streamSource;
		Texture texture;

		/// <summary>
		/// Behaviour flags and presentation parameters are ignored and no depth or stencil buffer
		/// is made, unlike Direct3D, which creates them as asked.
		/// </summary>
		public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
		{
			window = renderWindow;
			MakeBackBuffer();
			window.Resize += OnResize;
		}

		void OnResize(object sender, EventArgs e)
		{
			if (window.ClientSize.Width > 0 && window.ClientSize.Height > 0 && window.ClientSize != backBuffer.Size)
			{
				MakeBackBuffer();
				if (DeviceReset != null)
					DeviceReset(this, EventArgs.Empty);
			}
		}

		public void Dispose()
		{
			window.Resize -= OnResize;
			backBuffer.Dispose();
		}

		public event EventHandler DeviceReset;
		public RenderStates RenderState { get; } = new RenderStates();
		public Light[] Lights { get; } = { new Light() };
		public Transforms Transform { get; } = new Transforms();
		public TextureStage[] TextureState { get; } = { new TextureStage() };
		public Caps DeviceCaps { get; } = new Caps();
		public Material Material { get; set; }
		public VertexFormats VertexFormat { get; set; }
		public Viewport Viewport { get; set; }

		void MakeBackBuffer()
		{
			backBuffer = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
			Viewport = new Viewport { Width = backBuffer.Width, Height = backBuffer.Height, MaxZ = 1 };
		}

		public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType type) { return new Surface(this.backBuffer.Size); }
		public void SetTexture(int stage, Texture texture) { this.texture = texture; }
		public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes) { streamSource = streamData; }
		public void BeginScene() { }
		public void EndScene() { }

		/// <summary>
		/// Pre-transformed primitives (the shadow overlay) only darken through the stencil, which is not kept.
		/// </summary>
		public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }

		/// <summary>
		/// The primitive type is ignored, so a strip is outlined as a list, and the data must be a
		/// Vector3 array; Direct3D draws strips as strips and takes vertex structs.
		/// </summary>
		public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData)
		{
			Vector3[] vertices = (Vector3[])vertexStreamZeroData;
			Outline(new ArraySegment<Vector3>(vertices, 0, primitiveCount * 3));
		}

		/// <summary>
		/// Only Target has an effect: zdepth and stencil are dropped, where Direct3D also clears
		/// the depth and stencil buffers.
		/// </summary>
		public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
		{
			if ((flags & ClearFlags.Target) != 0)
				Paint(g => g.Clear(color));
		}

		public void Present()
		{
			using (Graphics g = window.CreateGraphics())
				g.DrawImage(backBuffer, 0, 0);
		}

		/// <summary>
		/// Draws on the back buffer, clipped to the current viewport, with the origin at its top left.
		/// </summary>
		internal void Paint(Action<Graphics> draw)
		{
			using (Graphics g = Graphics.FromImage(backBuffer))
			{
				g.SetClip(new Rectangle(Viewport.X, Viewport.Y, Viewport.Width, Viewport.Height));
				g.TranslateTransform(Viewport.X, Viewport.Y);
				draw(g);
			}
		}

		/// <summary>
		/// Outlines a triangle list by World x View x Projection in the material's colour. A triangle
		/// reaching in front of the near plane is left out. A draw blended with Zero and One leaves the
		/// colour as it is, so nothing is outlined.
		/// </summary>
		internal void Outline(IList<Vector3> triangles)
		{
			if (RenderState.AlphaBlendEnable && RenderState.SourceBlend == Blend.Zero && RenderState.DestinationBlend == Blend.One)
				return;
			Matrix wvp = Transform.World * Transform.View * Transform.Projection;
			Color color = Material.Diffuse.IsEmpty ? Material.Emissive : Material.Diffuse;
			Paint(g =>
			{
				using (Pen pen = new Pen(Color.FromArgb(255, color)))
					for (int t = 0; t + 2 < triangles.Count; t += 3)
					{
						PointF[] corners = new PointF[3];
						bool inFront = true;
						for (int i = 0; i < 3; i++)
						{
							Vector4 p = Vector3.Transform(triangles[t + i], wvp);
							inFront &= p.Z >= 0;
							corners[i] = new PointF((p.X / p.W + 1) * Viewport.Width / 2, (1 - p.Y / p.W) * Viewport.Height / 2);
						}
						if (inFront)
							g.DrawPolygon(pen, corners);
					}
			});
		}
	}
}
