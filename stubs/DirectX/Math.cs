// Stand-in for Managed DirectX (Microsoft.DirectX): vector and matrix math, handed on to System.Numerics,
// which keeps D3DX's row-vector order. Only the members that Earth 3D calls.
using System;
using N = System.Numerics;

namespace Microsoft.DirectX
{
	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
		internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
		internal N.Vector3 Numerics { get { return new N.Vector3(X, Y, Z); } }

		public static Vector3 Empty { get { return new Vector3(); } }
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.Numerics + b.Numerics); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.Numerics - b.Numerics); }
		public static Vector3 operator *(Vector3 v, float s) { return new Vector3(v.Numerics * s); }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.Numerics == b.Numerics; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public override bool Equals(object o) { return o is Vector3 && (Vector3)o == this; }
		public override int GetHashCode() { return Numerics.GetHashCode(); }

		public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(N.Vector3.Cross(a.Numerics, b.Numerics)); }
		public static float Dot(Vector3 a, Vector3 b) { return N.Vector3.Dot(a.Numerics, b.Numerics); }

		public static Vector4 Transform(Vector3 v, Matrix m)
		{
			N.Vector4 r = N.Vector4.Transform(v.Numerics, m.Numerics);
			return new Vector4(r.X, r.Y, r.Z, r.W);
		}
	}

	public struct Vector4
	{
		public float X, Y, Z, W;

		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	}

	public struct Matrix
	{
		internal N.Matrix4x4 Numerics;

		Matrix(N.Matrix4x4 m) { Numerics = m; }

		public static Matrix Identity { get { return new Matrix(N.Matrix4x4.Identity); } }
		public static Matrix operator *(Matrix a, Matrix b) { return new Matrix(a.Numerics * b.Numerics); }

		public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll) { return new Matrix(N.Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll)); }
		public static Matrix RotationY(float angle) { return new Matrix(N.Matrix4x4.CreateRotationY(angle)); }
		public static Matrix Scaling(Vector3 v) { return new Matrix(N.Matrix4x4.CreateScale(v.Numerics)); }
		public static Matrix Translation(Vector3 v) { return new Matrix(N.Matrix4x4.CreateTranslation(v.Numerics)); }

		public static Matrix Invert(Matrix m)
		{
			N.Matrix4x4 r;
			N.Matrix4x4.Invert(m.Numerics, out r);
			return new Matrix(r);
		}

		public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
		{
			N.Vector3 z = N.Vector3.Normalize(at.Numerics - eye.Numerics);
			N.Vector3 x = N.Vector3.Normalize(N.Vector3.Cross(up.Numerics, z));
			N.Vector3 y = N.Vector3.Cross(z, x);
			N.Vector3 e = eye.Numerics;
			return new Matrix(new N.Matrix4x4(
				x.X, y.X, z.X, 0,
				x.Y, y.Y, z.Y, 0,
				x.Z, y.Z, z.Z, 0,
				-N.Vector3.Dot(x, e), -N.Vector3.Dot(y, e), -N.Vector3.Dot(z, e), 1));
		}

		public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znear, float zfar)
		{
			float ys = 1 / (float)Math.Tan(fieldOfViewY / 2);
			float depth = zfar / (zfar - znear);
			return new Matrix(new N.Matrix4x4(
				ys / aspectRatio, 0, 0, 0,
				0, ys, 0, 0,
				0, 0, depth, 1,
				0, 0, -znear * depth, 0));
		}
	}

	/// <summary>
	/// Writes into the array behind a locked buffer.
	/// </summary>
	public class GraphicsStream : IDisposable
	{
		readonly Array target;

		internal GraphicsStream(Array target) { this.target = target; }

		/// <summary>
		/// Every write starts at the first element of the locked array, so a second write
		/// overwrites the first, unlike Managed DirectX's GraphicsStream, which moves on past what
		/// it wrote.
		/// </summary>
		public void Write(object value)
		{
			Array source = (Array)value;
			Array.Copy(source, target, source.Length);
		}

		public void Dispose() { }
	}
}
