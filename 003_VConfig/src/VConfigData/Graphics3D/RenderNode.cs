using System.Collections.Generic;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.DXUtils;

namespace VConfigData.Graphics3D
{
	/// <summary>
	/// Node of a compiled (render-ready) scene graph: a transform, a material or a group of materials,
	/// and a mesh on the CPU (for export) and/or the GPU (for drawing), split into culled sub meshes.
	/// </summary>
	public class RenderNode
	{
		/// <summary>
		/// How the packed vertex coordinates of a compact mesh are brought back to local coordinates
		/// </summary>
		public enum CoordinateNormalization
		{
			NONE, BOUNDINGSPHERERADIUS, BOUNDINGBOXMAXDIM
		}

		/// <summary>
		/// Range of the index buffer [IdxLow, IdxHigh) with the local bounding box of its triangles
		/// </summary>
		public class MeshSubSet
		{
			public int IdxLow;
			public int IdxHigh;
			public AABBox LocalBoundingBox;
		}

		public List<RenderNode> Children = new List<RenderNode>();
		public Matrix Transform = Matrix.Identity;
		public ItemMaterial Material;
		public List<ItemMaterial> GroupOfMaterials;
		public CPUMesh CPUMesh;
		public GPUMesh Mesh;
		public List<MeshSubSet> SubMeshes;
		public int[] ContainedIDs;
		public float TriangleArea;
		public float LargestTriangleArea;
		public CoordinateNormalization Normalization = CoordinateNormalization.NONE;
		public AABBox MeshLocalBoundingBox;

		/// <summary>
		/// Matrix that unpacks normalized coordinates (in -1..1) to the local coordinates of the mesh
		/// </summary>
		public Matrix GetNormalizationMatrix()
		{
			if (Normalization == CoordinateNormalization.BOUNDINGSPHERERADIUS && Mesh != null)
			{
				var bs = Mesh.BoundingSphere;
				return Matrix.Scaling(bs.Radius, bs.Radius, bs.Radius) * Matrix.Translation(bs.Center);
			}
			if (Normalization == CoordinateNormalization.BOUNDINGBOXMAXDIM && MeshLocalBoundingBox != null)
			{
				Vector3 d = MeshLocalBoundingBox.max - MeshLocalBoundingBox.min;
				float r = System.Math.Max(d.X, System.Math.Max(d.Y, d.Z)) * 0.5f;
				return Matrix.Scaling(r, r, r) * Matrix.Translation((MeshLocalBoundingBox.max + MeshLocalBoundingBox.min) * 0.5f);
			}
			return Matrix.Identity;
		}

		private static bool Visible(AABBox local, Matrix world, Calbedex.ViewFrustum vf)
		{
			if (vf == null || local == null || !local.IsValid()) return true;
			var box = new AABBox();
			box.ExpandTransformed(local, world);
			return vf.BoxVisible(box);
		}

		/// <summary>
		/// Draws the node and its children, culling meshes and sub meshes outside the view frustum
		/// </summary>
		/// <param name="parent">Parent transformation</param>
		/// <param name="vf">View frustum to cull against (null: no culling)</param>
		/// <param name="materialoverride">Material used instead of the node's own (null: own material)</param>
		public void Draw(Matrix parent, Calbedex.ViewFrustum vf, ItemMaterial materialoverride)
		{
			Matrix world = Transform * parent;
			if (Mesh != null && Visible(MeshLocalBoundingBox, world, vf))
			{
				int[] ranges = null;
				if (SubMeshes != null && SubMeshes.Count > 1 && vf != null)
				{
					var visible = new List<int>();
					foreach (var s in SubMeshes)
					{
						if (Visible(s.LocalBoundingBox, world, vf)) { visible.Add(s.IdxLow); visible.Add(s.IdxHigh); }
					}
					ranges = visible.ToArray();
				}
				if (ranges == null || ranges.Length > 0)
				{
					ItemMaterial mat = materialoverride ?? Material ?? ItemMaterial.default_unselected;
					DB.SceneRenderer.World = GetNormalizationMatrix() * world;
					mat.Draw(Mesh, DB.device.ImmediateContext, ranges);
				}
			}
			foreach (var c in Children)
				c.Draw(world, vf, materialoverride);
		}
	}
}
