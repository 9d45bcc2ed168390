using SlimDX;
using VConfig.Data;
using VConfigData.DXUtils;

namespace VConfig.Graphics3D
{
	public partial class AABBox
	{
		// corners of GetCorners: index = x + 2y + 4z
		static readonly int[] box_faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
		static readonly int[] box_edges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };

		/// <summary>
		/// Draws the box as solid faces in the default colour
		/// </summary>
		public void DrawFilled()
		{
			Draw(box_faces, PrimitiveMode.TriangleList, new FFHelpers.State());
		}

		/// <summary>
		/// Draws the edges of the box in the wire colour
		/// </summary>
		public void DrawWire()
		{
			Draw(box_edges, PrimitiveMode.LineList, new FFHelpers.State() { Color = new Color4(DB.WireColor) });
		}

		private void Draw(int[] corners, PrimitiveMode mode, FFHelpers.State state)
		{
			Vector3[] c = GetCorners();
			var vb = new SimpleVertexBuffer(corners.Length);
			foreach (int i in corners)
				vb.AddPosition(c[i]);
			FFHelpers.Draw(vb, state, mode);
			vb.DisposeBuffers();
		}
	}
}
