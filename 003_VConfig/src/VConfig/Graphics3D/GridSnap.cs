using System;
using SlimDX;

namespace VConfig.Graphics3D
{
	/// <summary>
	/// Snapping of moved objects in the XZ plane: to the grid, or by the snap lines found for the move
	/// (alignment with other objects' boundaries, grid lines, snap lines and walls; see Snapping3D).
	/// </summary>
	public class GridSnap
	{
		public bool SnapEnabled = true;
		public float GridSize = 1.0f;
		public bool Snap2GridLines = true;
		public bool Snap2GridCenters = false;
		public SnapLines3D snap_lines;

		public GridSnap()
		{
			snap_lines = new SnapLines3D(this, 0.1f);
		}

		/// <summary>
		/// The position a moved point snaps to. With grid_only the point is put on the nearest grid point;
		/// otherwise the snap lines found for the move decide (a wall or free snap line moves the point by
		/// its offset, an X or Z alignment moves that coordinate onto the line).
		/// </summary>
		public Vector3 DoSnapXZ(Vector3 position, bool grid_only)
		{
			Vector3 res = position;
			if (grid_only)
			{
				if (SnapEnabled && GridSize > 0)
				{
					res.X = (float)Math.Round(res.X / GridSize) * GridSize;
					res.Z = (float)Math.Round(res.Z / GridSize) * GridSize;
				}
				return res;
			}
			if (snap_lines.snap_wall)
				return position + snap_lines.snap_wall_offset;
			if (snap_lines.snap_free)
				return position + snap_lines.snap_free_offset;
			if (snap_lines.snap_x)
				res.X += snap_lines.snap_dist_x;
			if (snap_lines.snap_z)
				res.Z += snap_lines.snap_dist_z;
			return res;
		}
	}
}
