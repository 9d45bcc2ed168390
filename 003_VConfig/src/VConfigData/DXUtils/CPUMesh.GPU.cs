using System;

namespace VConfigData.DXUtils
{
	public partial class CPUMesh
	{
		/// <summary>
		/// Uploads the mesh to the device: 16 bit indices when the vertices allow, one vertex buffer per channel,
		/// the face ids as a buffer the geometry shader reads by primitive
		/// </summary>
		public GPUMesh CreateGPUMesh()
		{
			var gpu = new GPUMesh();
			if (Positions.Length <= ushort.MaxValue)
				gpu.SetIndexBuffer(Array.ConvertAll(Indices, i => (ushort)i));
			else
				gpu.SetIndexBuffer(Indices);
			gpu.AddVertexBuffer(Positions, GPUMesh.SEMANTIC_POSITION);
			if (Normals != null) gpu.AddVertexBuffer(Normals, GPUMesh.SEMANTIC_NORMAL);
			if (TCoords1 != null) gpu.AddVertexBuffer(TCoords1, GPUMesh.SEMANTIC_TEXCOORD0);
			if (TCoords2 != null) gpu.AddVertexBuffer(TCoords2, GPUMesh.SEMANTIC_TEXCOORD1);
			if (Colors != null) gpu.AddVertexBuffer(Colors, GPUMesh.SEMANTIC_COLOR);
			if (FaceIDs != null) gpu.AddResourceBuffer(FaceIDs, GPUMesh.ShaderTarget.GeometryShader, GPUMesh.SEMANTIC_FACEID);
			return gpu;
		}
	}
}
