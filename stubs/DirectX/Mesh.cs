// Stand-in for Managed DirectX (Microsoft.DirectX.Direct3D): D3DX's mesh, texture and font, and the
// buffers and vertex types that go with them. Mesh.FromFile reads text .x files; drawing goes to the
// stand-in Device. Only the members that Earth 3D calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.DirectX.Direct3D
{
	public enum MeshFlags { SystemMemory }
	public enum LockFlags { ReadOnly = 16 }
	public enum Usage { WriteOnly }
	public enum Pool { Managed }

	public static class Geometry
	{
		public static float DegreeToRadian(float degree) { return degree * (float)Math.PI / 180; }
	}

	public static class CustomVertex
	{
		public struct PositionNormalTextured
		{
			public Vector3 Position;
		}

		public struct TransformedColored
		{
			public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse;
			public Vector4 Position;
			public int Color;
		}
	}

	public struct Material
	{
		public Color Diffuse { get; set; }
		public Color Ambient { get; set; }
		public Color Emissive { get; set; }
	}

	public class ExtendedMaterial
	{
		public Material Material3D { get; set; }
		public string TextureFilename { get; set; }
	}

	public class Texture
	{
		internal Texture(Image image) { Image = image; }
		internal Image Image { get; }
		public void Dispose() { Image.Dispose(); }
	}

	public static class TextureLoader
	{
		public static Texture FromFile(Device device, string srcFile) { return new Texture(Image.FromFile(Path.GetFullPath(srcFile))); }
	}

	public class VertexBuffer
	{
		readonly Array vertices;

		public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
		{
			vertices = Array.CreateInstance(typeVertexType, numVerts);
		}

		public bool Disposed { get; private set; }
		/// <summary>
		/// Offset, size and flags are ignored and the stream always starts at the first vertex,
		/// where Direct3D locks only the range asked for.
		/// </summary>
		public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) { return new GraphicsStream(vertices); }
		public void Unlock() { }
		public void Dispose() { Disposed = true; }
	}

	public class Sprite { }

	public class Font
	{
		readonly Device device;
		readonly System.Drawing.Font font;

		public Font(Device device, System.Drawing.Font font) { this.device = device; this.font = font; }
		public void Dispose() { }

		/// <summary>
		/// Writes the text at a point of the device's current viewport.
		/// </summary>
		public void DrawText(Sprite sprite, string text, Point pos, Color color)
		{
			device.Paint(g => { using (Brush brush = new SolidBrush(color)) g.DrawString(text, font, brush, pos); });
		}
	}

	public class Mesh
	{
		readonly Device device;
		readonly CustomVertex.PositionNormalTextured[] vertices;
		readonly short[] indices;
		readonly int[] faceMaterials;

		Mesh(Device device, CustomVertex.PositionNormalTextured[] vertices, short[] indices, int[] faceMaterials)
		{
			this.device = device;
			this.vertices = vertices;
			this.indices = indices;
			this.faceMaterials = faceMaterials;
		}

		public int NumberVertices { get { return vertices.Length; } }
		public int NumberFaces { get { return faceMaterials.Length; } }
		public Array LockVertexBuffer(Type typeVertex, LockFlags flags, int[] ranks) { return vertices; }
		public Array LockIndexBuffer(Type typeIndex, LockFlags flags, int[] ranks) { return indices; }
		public void UnlockVertexBuffer() { }
		public void UnlockIndexBuffer() { }
		public void Dispose() { }

		/// <summary>
		/// Draws the faces of one material.
		/// </summary>
		public void DrawSubset(int attributeId)
		{
			List<Vector3> corners = new List<Vector3>();
			for (int face = 0; face < faceMaterials.Length; face++)
				if (faceMaterials[face] == attributeId)
					for (int i = 0; i < 3; i++)
						corners.Add(vertices[indices[face * 3 + i]].Position);
			device.Outline(corners);
		}

		/// <summary>
		/// Reads a text .x file: the Mesh block's positions and faces (polygons split into triangle fans)
		/// and its MeshMaterialList, with each Material's diffuse colour and TextureFilename. Other blocks
		/// are skipped.
		/// </summary>
		public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials)
		{
			// Only text .x files parse here; D3DX also reads binary and compressed ones.
			string text = Regex.Replace(File.ReadAllText(filename), "(//|#).*", "");
			XFileReader x = new XFileReader(Regex.Matches(text, "\"[^\"]*\"|[{}]|[^\\s;,{}\"]+").Cast<Match>().Select(m => m.Value).ToArray());
			x.Open("Mesh");
			CustomVertex.PositionNormalTextured[] vertices = new CustomVertex.PositionNormalTextured[x.Int()];
			for (int i = 0; i < vertices.Length; i++)
				vertices[i].Position = new Vector3(x.Float(), x.Float(), x.Float());
			List<short> indices = new List<short>();
			List<int> faceOfTriangle = new List<int>();
			int numFaces = x.Int();
			for (int face = 0; face < numFaces; face++)
			{
				int count = x.Int(), first = x.Int(), previous = x.Int();
				for (int i = 2; i < count; i++)
				{
					int next = x.Int();
					indices.AddRange(new[] { (short)first, (short)previous, (short)next });
					faceOfTriangle.Add(face);
					previous = next;
				}
			}
			int[] materialOfFace = new int[numFaces];
			List<ExtendedMaterial> found = new List<ExtendedMaterial>();
			while (x.Peek() != "}")
			{
				if (x.Peek() != "MeshMaterialList")
				{
					x.Skip();
					continue;
				}
				x.Open("MeshMaterialList");
				int numMaterials = x.Int(), numIndices = x.Int();
				for (int i = 0; i < numIndices; i++)
					materialOfFace[i] = x.Int();
				for (int i = 0; i < numMaterials; i++)
				{
					x.Open("Material");
					ExtendedMaterial material = new ExtendedMaterial();
					float r = x.Float(), g = x.Float(), b = x.Float(), a = x.Float();
					material.Material3D = new Material { Diffuse = Color.FromArgb((int)(a * 255), (int)(r * 255), (int)(g * 255), (int)(b * 255)) };
					// These seven floats are the material's power and its specular and emissive
					// colours, which this stub drops, while D3DX loads them into the material.
					for (int skip = 0; skip < 7; skip++)
						x.Float();
					while (x.Peek() != "}")
					{
						if (x.Peek() != "TextureFilename")
						{
							x.Skip();
							continue;
						}
						x.Open("TextureFilename");
						material.TextureFilename = x.Next().Trim('"');
						x.Next();
					}
					x.Next();
					found.Add(material);
				}
				x.Next();
			}
			materials = found.ToArray();
			return new Mesh(device, vertices, indices.ToArray(), faceOfTriangle.Select(face => materialOfFace[face]).ToArray());
		}

		/// <summary>
		/// Walks the tokens of a text .x file; separators are left out.
		/// </summary>
		class XFileReader
		{
			readonly string[] tokens;
			int position;

			public XFileReader(string[] tokens) { this.tokens = tokens; }

			public string Peek() { return tokens[position]; }
			public string Next() { return tokens[position++]; }
			public int Int() { return int.Parse(Next()); }
			public float Float() { return float.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); }

			/// <summary>
			/// Moves past the opening brace of the next block of that template.
			/// </summary>
			public void Open(string template)
			{
				while (Next() != template) { }
				while (Next() != "{") { }
			}

			/// <summary>
			/// Moves past the next block, nested blocks included.
			/// </summary>
			public void Skip()
			{
				while (Next() != "{") { }
				for (int depth = 1; depth > 0; )
				{
					string token = Next();
					depth += token == "{" ? 1 : token == "}" ? -1 : 0;
				}
			}
		}
	}
}
