using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using System.Threading;

namespace Earth3D {
	/// <summary>
	/// Descrizione di riepilogo per ShadowVolume.
	/// </summary>
	internal class ShadowVolume {
		/// <summary>
		/// Full-screen quad of four pre-transformed vertices, sized to the back buffer when Reset
		/// runs; it must be rebuilt whenever the back buffer changes size.
		/// </summary>
		private Microsoft.DirectX.Direct3D.VertexBuffer overlayBuffer;

		/// <summary>
		/// Fixed capacity: each silhouette edge adds six vertices, so at most 10666 edges fit
		/// before writes run past the end of the array.
		/// </summary>
		private Microsoft.DirectX.Vector3[] shadowVertices = new Microsoft.DirectX.Vector3[64000];
		private int numVertices;

		private Material shadowMaterial = new Material();
		private Microsoft.DirectX.Vector3 previousLightVector = Microsoft.DirectX.Vector3.Empty;
		private Mesh previousMesh;

		public ShadowVolume() {
			shadowMaterial.Emissive = Color.White;
		}

		/// <summary>
		/// True both before the first Reset and after Dispose, because either leaves no live
		/// overlay buffer.
		/// </summary>
		public bool Disposed {
			get {
				if(overlayBuffer == null)
					return true;
				return overlayBuffer.Disposed;
			}
		}

		public void Dispose() {
			if(overlayBuffer != null) {
				overlayBuffer.Dispose();
				overlayBuffer = null;
			}
		}

		/// <summary>
		/// Called from the device reset handler, so the overlay always matches the current
		/// back-buffer size.
		/// </summary>
		public void	Reset(Microsoft.DirectX.Direct3D.Device device) {
			this.Dispose();
			overlayBuffer = this.CreateBuffer(device);
		}


		/// <summary>
		/// Order matters: the stencil counts must be written before the overlay reads them.
		/// </summary>
		public void RenderShadows(Microsoft.DirectX.Direct3D.Device device) {
			this.RenderShadowVolumeToBuffer(device);
			this.RenderShadowToScene(device);
		}

		/// <summary>
		/// Render triangles representing the shadow volume.
		/// </summary>
		/// <param name="device"></param>
		public void Render(Microsoft.DirectX.Direct3D.Device device) {
			// White emissive material, so the extrusion is visible with lighting off.
			device.Material = this.shadowMaterial;
			device.VertexFormat = VertexFormats.Position;

			device.DrawUserPrimitives(
				PrimitiveType.TriangleList,
				numVertices/3,
				shadowVertices
				);

		}

		/// <summary>
		/// Rebuilds silhouette quads only when the mesh or the light, in object space, has changed; a
		/// repeated call with the same mesh, light and rotation keeps the previous volume.
		/// </summary>
		public void BuildShadowVolume(Mesh mesh, Vector3 lightVector, Matrix rotationTransform) {

		// transform light vector to account for object rotation
			Vector4 lv = Vector3.Transform(lightVector,Matrix.Invert(rotationTransform));
			lightVector = new Vector3(lv.X,lv.Y,lv.Z);
			// The cache is for one mesh: building for another mesh always rebuilds.
			if(previousLightVector == lightVector && previousMesh == mesh)
				return;

			previousLightVector = lightVector;
			previousMesh = mesh;

			numVertices = 0;

		// obtain input mesh info
			CustomVertex.PositionNormalTextured[] meshVertices = (CustomVertex.PositionNormalTextured[])
												mesh.LockVertexBuffer(
													typeof(CustomVertex.PositionNormalTextured),
													LockFlags.ReadOnly,
													new int[]{mesh.NumberVertices}
													);
			short[] meshIndices = (short[])
					mesh.LockIndexBuffer(
							typeof(short),
							LockFlags.ReadOnly,
							new int[]{mesh.NumberFaces*3}
					);

			int numFaces = mesh.NumberFaces;
			// Worst case every lit face contributes three new edges, two indices each.
			int[] edgeIndices = new int[numFaces * 3 * 2];

			int numEdges = 0;
		// walk through the faces and deterimine which are 
		// front faces (facing towards the light). These faces
		// give us our shadow volume.

			for( int face=0; face<numFaces; face++) {
				int i0 = meshIndices[face*3+0];
				int i1 = meshIndices[face*3+1];
				int i2 = meshIndices[face*3+2];

				Vector3 p0 = meshVertices[i0].Position;
				Vector3 p1 = meshVertices[i1].Position;
				Vector3 p2 = meshVertices[i2].Position;

				Vector3 edge0 = p2 - p1;
				Vector3 edge1 = p1 - p0;

				Vector3 normal = Vector3.Cross(edge0,edge1);

				// Faces with a zero-area normal (degenerate triangles) count as lit here because
				// of >=.
				if(Vector3.Dot(normal, lightVector) >= 0.0f) {
					// we add in the three edges of the triangle if they
					// were not already there. If we add the edge, we will
					// make use of that new edge down below. If it was already
					// there, we need to remove it because it is not a "silhouette edge".

					numEdges = AddEdge(edgeIndices, numEdges, i0, i1);
					// An edge shared by two lit faces is added by one and cancelled by the other,
					// so only boundary (silhouette) edges survive.
					numEdges = AddEdge(edgeIndices, numEdges, i1, i2);
					numEdges = AddEdge(edgeIndices, numEdges, i2, i0);
				}
			}

			// Each surviving edge becomes a quad stretched along the light vector; with a unit
			// light the near side sits 0.1 units out and the far side 100.1 units out.
			for( int e=0; e<numEdges; e++) {
				Vector3 edgePos0 = meshVertices[edgeIndices[e*2]].Position;
				Vector3 edgePos1 = meshVertices[edgeIndices[e*2+1]].Position;

				// I found my shadow caster to shadow acne itself
				// if I didn't offset my v0 and v1 by a small amount.
				Vector3 v0 = edgePos0 + (lightVector * 0.1f);
				Vector3 v1 = edgePos1 + (lightVector * 0.1f);

				// we project the vertex out by the light vector
				// to become its shadow.
				Vector3 v2 = v0 + (lightVector * 100.0f);
				Vector3 v3 = v1 + (lightVector * 100.0f);

				// now we put the four new vertices into shadowVertices in
				// the form of two triangles. (v0,v1,v2) and (v1,v3,v2).

				shadowVertices[numVertices++] = v0;
				shadowVertices[numVertices++] = v1;
				shadowVertices[numVertices++] = v2;
				shadowVertices[numVertices++] = v1;
				shadowVertices[numVertices++] = v3;
				shadowVertices[numVertices++] = v2;
			}
			meshVertices = null;
			edgeIndices = null;
			// The index buffer is unlocked first, in reverse order of locking.
			mesh.UnlockIndexBuffer();
			mesh.UnlockVertexBuffer();

		}

		// this function is used to add edges to the array of edges
		// which will be used for our silhouette. If the edge is already
		// in the array, we need to remove it because it is not on the silhouette.
		private int AddEdge(int[] edges, int numEdges, int v0, int v1) {
			// first we check to make sure the edge is not already in the list.
			// We do this by walking through the list and comparing the indices.
			for(int i=0; i<numEdges; i++) {
				// if the first vertex and second vertex are the same, then we
				// don't need to add it.
				if(edges[i*2] == v0 && edges[i*2+1] == v1 || edges[i*2] == v1 && edges[i*2+1] == v0) {

					// Swap-remove: the last edge overwrites the match, so order in the list is not
					// kept.
					if(numEdges > 1) {
						edges[i*2] = edges[(numEdges - 1)*2];
						edges[i*2+1] = edges[(numEdges - 1)*2+1];
					}

					// because it was found we remove it from the list
					 --numEdges;
					 return numEdges;

				}
			}

			// if we did not find an edge, we add it and increment our
			// count.
			edges[numEdges*2] = v0;
			edges[numEdges*2+1] = v1;

			++numEdges;

			return numEdges;
		}



		private void RenderShadowOverlay(Microsoft.DirectX.Direct3D.Device device) {
			device.RenderState.Lighting = false;
						device.SetTexture(0, null);
			device.SetStreamSource(0, overlayBuffer, 0);
			device.VertexFormat = CustomVertex.TransformedColored.Format;
			device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
			device.RenderState.Lighting = true;
		}


		/// <summary>
		/// Managed pool, so the buffer survives device resets, though Reset still recreates it.
		/// </summary>
		private VertexBuffer CreateBuffer(Microsoft.DirectX.Direct3D.Device device) {

		// Create the vertext buffer
			VertexBuffer buffer = new VertexBuffer(
				typeof(CustomVertex.TransformedColored),
				4,
				device,
				Usage.WriteOnly,
				CustomVertex.TransformedColored.Format,
				Pool.Managed
				);

			Surface backbuffer = device.GetBackBuffer(0,0,BackBufferType.Mono);
			
			float screenWidth = backbuffer.Description.Width;
			float screenHeight = backbuffer.Description.Height;

			backbuffer.Dispose();

		// generate vertices LT, LB, RT, RB

			int dwColor = unchecked((int)0x9F000000);
			CustomVertex.TransformedColored[] verts = new CustomVertex.TransformedColored[4];

			verts[0].Position = new Microsoft.DirectX.Vector4(0.0f,screenHeight,0.0f,1.0f);
			verts[0].Color = dwColor;
			verts[1].Position = new Microsoft.DirectX.Vector4(0.0f,0.0f,0.0f,1.0f);
			verts[1].Color = dwColor;
			verts[2].Position = new Microsoft.DirectX.Vector4(screenWidth,screenHeight,0.0f,1.0f);
			verts[2].Color = dwColor;
			verts[3].Position = new Microsoft.DirectX.Vector4(screenWidth,0.0f,0.0f,1.0f);
			verts[3].Color = dwColor;

			// Zero offset and size lock the whole four-vertex buffer.
			GraphicsStream gs = buffer.Lock(0,0,0);

			try {
				gs.Write(verts);
			}
			finally {
				if(gs != null)
					gs.Dispose();
			}

			buffer.Unlock();

			return buffer;
		}

		/// <summary>
		/// Stencil-only pass: depth writes are off and the blend of Zero/One leaves colour
		/// unchanged, so only stencil counts change.
		/// </summary>
		private void RenderShadowVolumeToBuffer(Microsoft.DirectX.Direct3D.Device device) {

			device.RenderState.ZBufferWriteEnable = false;
			device.RenderState.StencilEnable = true;
			device.RenderState.ShadeMode = ShadeMode.Flat;

			device.RenderState.AlphaBlendEnable = true;
			device.RenderState.SourceBlend = Blend.Zero;
			device.RenderState.DestinationBlend = Blend.One;

			// Depth-pass counting: front faces increment and back faces decrement where the depth
			// test passes, so a pixel inside a volume ends with a nonzero count.
			device.RenderState.StencilFunction = Compare.Always;
			device.RenderState.StencilZBufferFail = StencilOperation.Keep;
			device.RenderState.StencilFail = StencilOperation.Keep;
			device.RenderState.ReferenceStencil = 0x1;
			device.RenderState.StencilMask = unchecked((int)0xffffffff);
			device.RenderState.StencilWriteMask = unchecked((int)0xffffffff);
			device.RenderState.StencilPass = StencilOperation.Increment;

			// With two-sided stencil one draw updates both face orientations; otherwise the volume
			// is drawn twice with opposite culling.
			if(device.DeviceCaps.StencilCaps.SupportsTwoSided) {
				device.RenderState.TwoSidedStencilMode = true;

				device.RenderState.CounterClockwiseStencilFunction = Compare.Always;
				device.RenderState.CounterClockwiseStencilZBufferFail = StencilOperation.Keep;
				device.RenderState.CounterClockwiseStencilFail = StencilOperation.Keep;
				device.RenderState.CounterClockwiseStencilPass = StencilOperation.Decrement;

				device.RenderState.CullMode = Cull.None;
				this.Render(device);

				device.RenderState.TwoSidedStencilMode = false;
			}
			else {
				device.RenderState.CullMode = Cull.CounterClockwise;
				this.Render(device);

				device.RenderState.CullMode = Cull.Clockwise;
				// Second pass draws only the faces culled in the first, and decrements for them.
				device.RenderState.StencilPass = StencilOperation.Decrement;
				this.Render(device);
			}


		// restore state
			device.RenderState.ShadeMode = ShadeMode.Gouraud;
			device.RenderState.ZBufferWriteEnable = true;
			device.RenderState.StencilEnable = false;
			device.RenderState.AlphaBlendEnable = false;
			device.RenderState.CullMode = Cull.CounterClockwise;
		}

		/// <summary>
		/// Darkens every pixel whose stencil count is at least 1, regardless of depth, using the
		/// overlay quad.
		/// </summary>
		private void RenderShadowToScene(Microsoft.DirectX.Direct3D.Device device) {

			device.RenderState.ZBufferEnable = true;
			device.RenderState.CullMode = Cull.None;
			device.RenderState.DitherEnable = true;
			device.RenderState.StencilEnable = true;

			device.RenderState.AlphaBlendEnable = true;
			device.RenderState.SourceBlend = Blend.SourceAlpha;
			device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

		// Only write where stencil val >= 1 (count indicates # of shadows that overlap that pixel)
			device.TextureState[0].ColorArgument1 = TextureArgument.TFactor;
			device.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
			device.TextureState[0].ColorOperation = TextureOperation.Modulate;
			device.TextureState[0].AlphaArgument1 = TextureArgument.TFactor;
			device.TextureState[0].AlphaArgument2 = TextureArgument.Diffuse;
			device.TextureState[0].AlphaOperation = TextureOperation.Modulate;
			device.RenderState.ReferenceStencil = 0x1;
			// LessEqual with reference 1 passes where 1 <= stencil value.
			device.RenderState.StencilFunction = Compare.LessEqual;
			device.RenderState.StencilPass = StencilOperation.Keep;
			this.RenderShadowOverlay(device);


			device.RenderState.StencilEnable = false;
			device.RenderState.AlphaBlendEnable = false;
		}
	}
}
