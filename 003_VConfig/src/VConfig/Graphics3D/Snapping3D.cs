/*
 * Collects alignment targets from the visible, unselected scene objects, snaps a moving object's
 * bounds, center or origin to the nearest of them, and draws the matching guide lines.
 * SetSnapAlign fills static arrays and lists that every later call reads. DoSnapAlign (X and Z)
 * and DoSnapAlignY compare the moving object against those targets and write the best match into
 * the SnapLines3D they are given, and Draw renders guides from that same SnapLines3D. Inside each
 * DoSnapAlign call the order is fixed: axis targets, then grid, then free lines, then walls. Each
 * later stage measures itself against the distances the earlier ones left, and a wall match clears
 * all the others.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using VConfig.Data;
using Calbedex.Graphics3D;
using SlimDX;

namespace VConfig.Graphics3D
{
	/// <summary>
	/// All snap state lives in static members, so there is one candidate set, and one vertex
	/// buffer, shared by every caller.
	/// </summary>
	public class Snapping3D
	{
        /// <summary>
        /// Rebuilds every static target array and list from scratch, so it must run before the
        /// DoSnapAlign calls that read them, and again whenever the candidate objects change.
        /// </summary>
        public static void SetSnapAlign(List<IVisual> all, Selection selection, SnapLines3D snap_lines)
        {
            var objects = new List<IVisual>();
            // The loop variable is typed VarInstance, so each element of all is cast to it and
            // must be one, or the cast throws before the IVisual check runs.
            foreach (VarInstance obj in all)
            {
                IVisual visual = obj as IVisual;
                // Selected objects are the ones being moved, so leaving them out keeps an object
                // from snapping to its own bounds.
                if (visual != null && visual.Visible.Value && !selection.IsSelected(visual))
                {
                    objects.Add(visual);
                }
            }

            // Slots per object: 2 for min/max bounds plus 1 for the center. Example: with both
            // options on and 4 objects there are 12 slots, and object 2 uses indices 6 (min), 7
            // (max) and 8 (center). When snapping is disabled the count stays 0 and all arrays are
            // empty.
            int per_object_snap_count = 0;
            if (snap_lines.snap2objectboundaries && snap_lines.grid_snap.SnapEnabled) per_object_snap_count += 2;
            if (snap_lines.snap2objectcenters && snap_lines.grid_snap.SnapEnabled) per_object_snap_count += 1;
            int snap_data_count = objects.Count * per_object_snap_count;

            snap_align_x = new float[snap_data_count];
            snap_align_z = new float[snap_data_count];
            snap_align_y = new float[snap_data_count];
            snap_align_x_pos = new Point2D[snap_data_count];
            snap_align_z_pos = new Point2D[snap_data_count];
            snap_align_y_pos = new Point2D[snap_data_count];
            show_line_x = new bool[snap_data_count];
            show_line_z = new bool[snap_data_count];
            show_line_y = new bool[snap_data_count];

            for (int i = 0; i < snap_data_count; i++)
            {
                // Every axis target starts with its guide line shown; a false entry would make the
                // Update methods store a zero-length line that Draw skips.
                show_line_x[i] = show_line_y[i] = show_line_z[i] = true;
            }

            for (int i = 0; i < objects.Count; i++)
            {
                IVisual obj = objects[i];

                // Starts from a fresh box that ExpandTransformed grows, so the result bounds the
                // local box after scale then Y rotation; translation is added afterwards because
                // the matrix holds none.
                AABBox wbox = new AABBox();
                wbox.ExpandTransformed(obj.GetLocalAABBox(), Matrix.Scaling(obj.Scale) * Matrix.RotationY(obj.GetRotationInPlane()));

                Point3D wbox_min = new Point3D(wbox.min) + new Point3D(obj.GetPosition());
                Point3D wbox_max = new Point3D(wbox.max) + new Point3D(obj.GetPosition());

                // Offset of the center slot inside this object's block: 2 when the two boundary
                // slots come first, otherwise 0.
                int j = 0;

                if (snap_lines.snap2objectboundaries && snap_lines.grid_snap.SnapEnabled)
                {
                    snap_align_x[i * per_object_snap_count] = wbox_min.X;
                    // An X target stores the object's Z extent (min, max) so the guide drawn at
                    // that X can span the whole object along Z.
                    snap_align_x_pos[i * per_object_snap_count] = new Point2D(wbox_min.Z, wbox_max.Z);
                    snap_align_x[i * per_object_snap_count + 1] = wbox_max.X;
                    snap_align_x_pos[i * per_object_snap_count + 1] = new Point2D(wbox_min.Z, wbox_max.Z);
                    
                    snap_align_z[i * per_object_snap_count] = wbox_min.Z;
                    // A Z target stores the X extent, mirroring the X targets.
                    snap_align_z_pos[i * per_object_snap_count] = new Point2D(wbox_min.X, wbox_max.X);
                    snap_align_z[i * per_object_snap_count + 1] = wbox_max.Z;
                    snap_align_z_pos[i * per_object_snap_count + 1] = new Point2D(wbox_min.X, wbox_max.X);
                    
                    snap_align_y[i * per_object_snap_count] = wbox_min.Y;
                    // A Y target stores the object's XZ center as a point; UpdateSnapLinesY later
                    // draws from there to the moving object.
                    snap_align_y_pos[i * per_object_snap_count] = new Point2D((wbox_min.X + wbox_max.X) * 0.5f, (wbox_min.Z + wbox_max.Z) * 0.5f);
                    snap_align_y[i * per_object_snap_count + 1] = wbox_max.Y;
                    snap_align_y_pos[i * per_object_snap_count + 1] = new Point2D((wbox_min.X + wbox_max.X) * 0.5f, (wbox_min.Z + wbox_max.Z) * 0.5f);
                    
                    j = 2;
                }

                if (snap_lines.snap2objectcenters && snap_lines.grid_snap.SnapEnabled)
                {
                    snap_align_x[i * per_object_snap_count + j] = (wbox_max.X + wbox_min.X) * 0.5f;
                    snap_align_x_pos[i * per_object_snap_count + j] = new Point2D(wbox_min.Z, wbox_max.Z);

                    snap_align_z[i * per_object_snap_count + j] = (wbox_min.Z + wbox_max.Z) * 0.5f;
                    snap_align_z_pos[i * per_object_snap_count + j] = new Point2D(wbox_min.X, wbox_max.X);
                    
                    snap_align_y[i * per_object_snap_count + j] = (wbox_min.Y + wbox_max.Y) * 0.5f;
                    snap_align_y_pos[i * per_object_snap_count + j] = new Point2D((wbox_min.X + wbox_max.X) * 0.5f, (wbox_min.Z + wbox_max.Z) * 0.5f);;
                }
                
            }
            // Point snap items are appended after the per-object slots, so each array grows by one
            // entry per point while keeping the first snap_data_count entries.
            if (snap_lines.snap2snappoints && snap_lines.grid_snap.SnapEnabled)
            {
                List<Vector3> snap_points = new List<Vector3>();

                foreach (IVisual obj in objects)
                {
                    List<ISnapItem> point_snaps = new List<ISnapItem>();
                    obj.GetSnapItems(point_snaps);
                    foreach (ISnapItem snap_item in point_snaps)
                    {
                        PointSnapItem snp = snap_item as PointSnapItem;
                        if (snp != null)
                        {
                            snap_points.Add(snp.point);
                        }
                    }
                }

                // Each array is reallocated at the larger size and the old contents are copied to
                // the front; the nine arrays must stay parallel, so all of them grow together.
                float[] nfx = new float[snap_data_count + snap_points.Count];
                snap_align_x.CopyTo(nfx, 0);
                snap_align_x = nfx;

                float[] nfz = new float[snap_data_count + snap_points.Count];
                snap_align_z.CopyTo(nfz, 0);
                snap_align_z = nfz;

                float[] nfy = new float[snap_data_count + snap_points.Count];
                snap_align_y.CopyTo(nfy, 0);
                snap_align_y = nfy;

                bool[] sx = new bool[snap_data_count + snap_points.Count];
                show_line_x.CopyTo(sx, 0);
                show_line_x = sx;

                bool[] sz = new bool[snap_data_count + snap_points.Count];
                show_line_z.CopyTo(sz, 0);
                show_line_z = sz;

                bool[] sy = new bool[snap_data_count + snap_points.Count];
                show_line_y.CopyTo(sy, 0);
                show_line_y = sy;

                Point2D[] nxpos = new Point2D[snap_data_count + snap_points.Count];
                snap_align_x_pos.CopyTo(nxpos, 0);
                snap_align_x_pos = nxpos;

                Point2D[] nzpos = new Point2D[snap_data_count + snap_points.Count];
                snap_align_z_pos.CopyTo(nzpos, 0);
                snap_align_z_pos = nzpos;

                Point2D[] nypos = new Point2D[snap_data_count + snap_points.Count];
                snap_align_y_pos.CopyTo(nypos, 0);
                snap_align_y_pos = nypos;

                for (int i = 0; i < snap_points.Count; i++)
                {
                    show_line_x[i + snap_data_count] = show_line_y[i + snap_data_count] = show_line_z[i + snap_data_count] = true;

                    snap_align_x[i + snap_data_count] = snap_points[i].X;
                    // The stored ranges collapse to a single coordinate, such as (Z, Z);
                    // UpdateSnapLinesX widens them with the moving object's span, so the guide
                    // runs from the point to the object.
                    snap_align_x_pos[i + snap_data_count] = new Point2D(snap_points[i].Z, snap_points[i].Z);

                    snap_align_z[i + snap_data_count] = snap_points[i].Z;
                    snap_align_z_pos[i + snap_data_count] = new Point2D(snap_points[i].X, snap_points[i].X);
                    
                    snap_align_y[i + snap_data_count] = snap_points[i].Y;
                    snap_align_y_pos[i + snap_data_count] = new Point2D(snap_points[i].X, snap_points[i].Z);
                }            
            }

            // Line and wall items are gathered even when snapping is disabled; DoSnapAlign returns
            // early in that case, so they go unused until it is turned on.
            snap_align_lines.Clear();
            snap_align_walls.Clear();

            List<ISnapItem> snaps = new List<ISnapItem>();
            foreach (IVisual obj in objects)
            {
                // The list is reused for each object, so it is cleared before GetSnapItems adds to
                // it.
                snaps.Clear();
                obj.GetSnapItems(snaps);
                foreach (ISnapItem snap_item in snaps)
                {
                    LineSnapItem snp = snap_item as LineSnapItem;
                    if (snp != null)
                    {
                        snap_align_lines.Add(snp);
                    }
                    WallSnapItem wsnp = snap_item as WallSnapItem;
                    if (wsnp != null)
                    {
                        snap_align_walls.Add(wsnp);
                    }
                }
            }
        }

        /// <summary>
        /// The three arrays for each axis are parallel: entry i in snap_align_x, snap_align_x_pos
        /// and show_line_x describe one target. For X and Z, the _pos entry holds a range along the
        /// other horizontal axis (X = min, Y = max); for Y it holds an XZ point.
        /// </summary>
        public static float[] snap_align_x = new float[0];
        public static Point2D[] snap_align_x_pos = new Point2D[0];
        public static bool[] show_line_x = new bool[0];

        public static float[] snap_align_z = new float[0];
        public static Point2D[] snap_align_z_pos = new Point2D[0];
        public static bool[] show_line_z = new bool[0];
		
        public static float[] snap_align_y = new float[0];
        public static Point2D[] snap_align_y_pos = new Point2D[0];
        public static bool[] show_line_y = new bool[0];

        public static List<LineSnapItem> snap_align_lines = new List<LineSnapItem>();
        public static List<WallSnapItem> snap_align_walls = new List<WallSnapItem>();

        /// <summary>
        /// Tests one X target against one coordinate of the moving object and keeps it only if it
        /// beats the best X snap found so far, so calling it for every target and coordinate leaves
        /// the nearest match.
        /// </summary>
        static void UpdateSnapLinesX(SnapLines3D snap_lines, int i, float x, float min_z, float max_z)
        {
            float dist = Math.Abs(snap_align_x[i] - x);
            // Both limits must hold: within snap_spacing, and nearer than the current best. The
            // value of snap_dist_x on entry therefore acts as the starting threshold; a candidate
            // only wins if it is nearer than that value.
            if (dist < snap_lines.snap_spacing && dist < Math.Abs(snap_lines.snap_dist_x))
            {
                // Stored signed as target minus current, so adding it to the object moves it onto
                // the target. Example: target 10, x 9.7, spacing 0.5 gives dist 0.3 and
                // snap_dist_x +0.3.
                snap_lines.snap_dist_x = snap_align_x[i] - x;
                snap_lines.x = snap_align_x[i];
                snap_lines.snap_x = true;
                if (!show_line_x[i])
                {
                    snap_lines.line_x = new Point2D(0,0);
                }
                else
                {
                    // The guide spans the union of the target's Z range and the moving object's Z
                    // range. Example: target (2, 4) and object (3, 7) give (2, 7).
                    snap_lines.line_x = new Point2D(Math.Min(snap_align_x_pos[i].X, min_z), Math.Max(snap_align_x_pos[i].Y, max_z));
                }
            }
        }

        /// <summary>
        /// Same rule as UpdateSnapLinesX for the Z axis, with the guide spanning X.
        /// </summary>
        static void UpdateSnapLinesZ(SnapLines3D snap_lines, int i, float z, float min_x, float max_x)
        {
            float dist = Math.Abs(snap_align_z[i] - z);
            if (dist < snap_lines.snap_spacing && dist < Math.Abs(snap_lines.snap_dist_z))
            {
                snap_lines.snap_dist_z = snap_align_z[i] - z;
                snap_lines.z = snap_align_z[i];
                snap_lines.snap_z = true;

                if (!show_line_z[i])
                {
                    snap_lines.line_z = new Point2D(0, 0);
                }
                else
                {
                    snap_lines.line_z = new Point2D(Math.Min(snap_align_z_pos[i].X, min_x), Math.Max(snap_align_z_pos[i].Y, max_x));
                }
            }
        }

        /// <summary>
        /// Vertical counterpart; instead of a span, the guide is a segment from the target's stored
        /// XZ point to the point (cx, cz) passed by the caller.
        /// </summary>
        static void UpdateSnapLinesY(SnapLines3D snap_lines, int i, float y, float cx, float cz)
        {
            float dist = Math.Abs(snap_align_y[i] - y);
            if (dist < snap_lines.snap_spacing && dist < Math.Abs(snap_lines.snap_dist_y))
            {
                snap_lines.snap_dist_y = snap_align_y[i] - y;
                snap_lines.y = snap_align_y[i];
                snap_lines.snap_y = true;

                if (!show_line_y[i])
                {
                    // Equal endpoints make Draw skip this guide.
                    snap_lines.line_y_a = snap_lines.line_y_b = new Point2D(0, 0);
                }
                else
                {
                    snap_lines.line_y_a = new Point2D(snap_align_y_pos[i].X, snap_align_y_pos[i].Y);
                    snap_lines.line_y_b = new Point2D(cx, cz);
                }
            }
        }

        /// <summary>
        /// Snaps to the nearest multiple of GridSize under the same two limits as the target snaps,
        /// so a grid line only wins if it is nearer than any target already found.
        /// </summary>
        static void UpdateSnapGridLineX(SnapLines3D snap_lines, float x)
        {
            // Math.Round rounds halves to even by default. Example: GridSize 1, x 2.3 gives 2 and
            // dist 0.3, while x 2.5 also gives 2. A GridSize of 0 yields NaN, so the comparison
            // fails and no grid snap happens.
            float new_x = (float)Math.Round(x / snap_lines.grid_snap.GridSize) * snap_lines.grid_snap.GridSize;
            float dist = Math.Abs(new_x - x);
            if (dist < snap_lines.snap_spacing && dist < Math.Abs(snap_lines.snap_dist_x))
            {
                snap_lines.snap_dist_x = new_x - x;
                snap_lines.x = new_x;
                snap_lines.snap_x = true;
                // Grid snaps draw no guide: (0, 0) has equal ends, so Draw skips it.
                snap_lines.line_x = new Point2D(0, 0);
            }
        }

        static void UpdateSnapGridLineZ(SnapLines3D snap_lines, float z)
        {
            float new_z = (float)Math.Round(z / snap_lines.grid_snap.GridSize) * snap_lines.grid_snap.GridSize;
            float dist = Math.Abs(new_z - z);
            if (dist < snap_lines.snap_spacing && dist < Math.Abs(snap_lines.snap_dist_z))
            {     
                snap_lines.snap_dist_z = new_z - z;
                snap_lines.z = new_z;
                snap_lines.snap_z = true;
                snap_lines.line_z = new Point2D(0, 0);
            }
        }

        /// <summary>
        /// Vertical grid snap, with the same rounding and limits as the X and Z versions.
        /// </summary>
        static void UpdateSnapGridLineY(SnapLines3D snap_lines, float y)
        {
            float new_y = (float)Math.Round(y / snap_lines.grid_snap.GridSize) * snap_lines.grid_snap.GridSize;
            float dist = Math.Abs(new_y - y);
            if (dist < snap_lines.snap_spacing && dist < Math.Abs(snap_lines.snap_dist_y))
            {
                snap_lines.snap_dist_y = new_y - y;
                snap_lines.y = new_y;
                snap_lines.snap_y = true;
                snap_lines.line_y_a = snap_lines.line_y_b = new Point2D(0, 0);
            }
        }

        /// <summary>
        /// Snaps the origin onto the nearest LineSnapItem, but only if that is nearer than
        /// snap_spacing and nearer than every axis snap already active.
        /// </summary>
        static void UpdateSnapLinesFree(SnapLines3D snap_lines, Vector3 p)
        {
            // The limit starts at snap_spacing and shrinks to the smallest active axis offset, so
            // a line must beat everything found so far.
            float closest_dist = snap_lines.snap_spacing;
            if (snap_lines.snap_x) closest_dist = Math.Min(closest_dist, Math.Abs(snap_lines.snap_dist_x));
            if (snap_lines.snap_y) closest_dist = Math.Min(closest_dist, Math.Abs(snap_lines.snap_dist_y));
            if (snap_lines.snap_z) closest_dist = Math.Min(closest_dist, Math.Abs(snap_lines.snap_dist_z));

            foreach (LineSnapItem snap in snap_align_lines)
            {
                // Check alignment with lines:
                Vector3 align_p = snap.FindSnapPoint(p);
 
                Vector3 offset = align_p - p;
                float dist = offset.Length();

                if (dist < closest_dist)
                {
                    closest_dist = dist;
                    snap_lines.snap_free = true;
                    snap_lines.snap_free_offset = offset;
                    snap_lines.line_free_a = snap.start_point;
                    snap_lines.line_free_b = snap.end_point;
                    snap_lines.snap_free_snapitem = snap;

                    // After a line wins, each active axis snap is kept only if it agrees with the
                    // line within a tenth of snap_spacing. The line offset along that axis must be
                    // that small, and shifting the line point by the axis offset must still land
                    // on the line. Otherwise the axis snap is dropped in favour of the line.
                    float dist_check = snap_lines.snap_spacing * 0.1f;

                    if (snap_lines.snap_x) 
                    {
                        Vector3 offx = align_p + new Vector3(snap_lines.snap_dist_x, 0, 0);
                        Vector3 cp_aligned = snap.FindSnapPoint(offx);

                        if (Math.Abs(offset.X) > dist_check || (offx - cp_aligned).Length() > dist_check) snap_lines.snap_x = false;
                    }
                    if (snap_lines.snap_y) 
                    {
                        Vector3 offy = align_p + new Vector3(0, snap_lines.snap_dist_y, 0);
                        Vector3 cp_aligned = snap.FindSnapPoint(offy);

                        if (Math.Abs(offset.Y) > dist_check || (offy - cp_aligned).Length() > dist_check) snap_lines.snap_y = false;
                    }
                    if (snap_lines.snap_z) 
                    {
                        Vector3 offz = align_p + new Vector3(0, 0, snap_lines.snap_dist_z);
                        Vector3 cp_aligned = snap.FindSnapPoint(offz);

                        if (Math.Abs(offset.Z) > dist_check || (offz - cp_aligned).Length() > dist_check) snap_lines.snap_z = false;
                    }
                }
                
            }
        }

        /// <summary>
        /// Runs last and compares the nearest wall against every snap found so far, including the
        /// free line offset.
        /// </summary>
        static void UpdateSnapLinesWalls(SnapLines3D snap_lines, Vector3 p)
        {
            float closest_dist = snap_lines.snap_spacing;
            if (snap_lines.snap_x) closest_dist = Math.Min(closest_dist, Math.Abs(snap_lines.snap_dist_x));
            if (snap_lines.snap_y) closest_dist = Math.Min(closest_dist, Math.Abs(snap_lines.snap_dist_y));
            if (snap_lines.snap_z) closest_dist = Math.Min(closest_dist, Math.Abs(snap_lines.snap_dist_z));
            if (snap_lines.snap_free) closest_dist = Math.Min(closest_dist, snap_lines.snap_free_offset.Length());

            Vector3 new_offset;
            WallSnapItem wall = WallSnapItem.FindWallSnap(snap_align_walls, p, out new_offset);
            if (wall != null)
            {
                // new_offset is used here as a target position, not an offset: the distance is
                // measured from p to it, and the stored offset is new_offset minus p.
                float dist = (p - new_offset).Length();
                if (dist < closest_dist) // yes.. we snap to the wall it stead..
                {
                    snap_lines.snap_wall = true;
                    snap_lines.snap_wall_snapitem = wall;
                    snap_lines.snap_wall_offset = new_offset - p;
                    // A wall match overrides everything else, so all other snap flags are cleared;
                    // their distances stay set but are no longer marked active.
                    snap_lines.snap_x = snap_lines.snap_y = snap_lines.snap_z = snap_lines.snap_free = false;
                }
            }
        }

        /// <summary>
        /// Horizontal snap pass. It tests the moving object's min, max, center and origin against
        /// every X and Z target, whichever kind of slot it is, then against the grid, then free
        /// lines, then walls.
        /// </summary>
        public static void DoSnapAlign(Point3D cur_obj_min, Point3D cur_obj_max, Point3D cur_obj_origo, SnapLines3D snap_lines)
        {
            if (!snap_lines.grid_snap.SnapEnabled) return;

            // Box center, used by the center tests; the origin (cur_obj_origo) is tested
            // separately under the snap-point option.
            Point3D cur_obj_center = (cur_obj_max + cur_obj_min) * 0.5f;

            for (int i = 0; i < snap_align_x.Length; i++)
            {
                if (snap_lines.snap2objectboundaries)
                {
                    UpdateSnapLinesX(snap_lines, i, cur_obj_min.X, cur_obj_min.Z, cur_obj_max.Z);
                    UpdateSnapLinesX(snap_lines, i, cur_obj_max.X, cur_obj_min.Z, cur_obj_max.Z);
                }
                if (snap_lines.snap2objectcenters)
                {
                    UpdateSnapLinesX(snap_lines, i, cur_obj_center.X, cur_obj_min.Z, cur_obj_max.Z);
                }
                if (snap_lines.snap2snappoints)
                {
                    UpdateSnapLinesX(snap_lines, i, cur_obj_origo.X, cur_obj_min.Z, cur_obj_max.Z);
                }
            }

            for (int i = 0; i < snap_align_z.Length; i++)
            {
                if (snap_lines.snap2objectboundaries)
                {
                    UpdateSnapLinesZ(snap_lines, i, cur_obj_min.Z, cur_obj_min.X, cur_obj_max.X);
                    UpdateSnapLinesZ(snap_lines, i, cur_obj_max.Z, cur_obj_min.X, cur_obj_max.X);
                }
                if (snap_lines.snap2objectcenters)
                {
                    UpdateSnapLinesZ(snap_lines, i, cur_obj_center.Z, cur_obj_min.X, cur_obj_max.X);
                }
                if (snap_lines.snap2snappoints)
                {
                    UpdateSnapLinesZ(snap_lines, i, cur_obj_origo.Z, cur_obj_min.X, cur_obj_max.X);
                }
                
            }

            // The min and max edges snap to grid lines, while the grid-center option snaps the
            // origin.
            if (snap_lines.grid_snap.Snap2GridLines)
            {
                UpdateSnapGridLineZ(snap_lines, cur_obj_min.Z);
                UpdateSnapGridLineZ(snap_lines, cur_obj_max.Z);
                UpdateSnapGridLineX(snap_lines, cur_obj_min.X);
                UpdateSnapGridLineX(snap_lines, cur_obj_max.X);
            }
            if (snap_lines.grid_snap.Snap2GridCenters)
            {
                UpdateSnapGridLineX(snap_lines, cur_obj_origo.X);
                UpdateSnapGridLineZ(snap_lines, cur_obj_origo.Z);
            }

            // Free lines and walls are tested after the axis snaps, because both read the axis
            // distances to decide whether they are nearer.
            if (snap_lines.snap2snaplines)
            {
                UpdateSnapLinesFree(snap_lines, cur_obj_origo.ToVector3());
            }

            if (snap_lines.snap2snapwalls)
            {
                UpdateSnapLinesWalls(snap_lines, cur_obj_origo.ToVector3());
            }
        }

        /// <summary>
        /// Vertical counterpart of DoSnapAlign, using the Y targets. Under the grid-center option
        /// it snaps the box center's Y rather than the origin's.
        /// </summary>
        public static void DoSnapAlignY(Point3D cur_obj_min, Point3D cur_obj_max, Point3D cur_obj_origo, SnapLines3D snap_lines)
        {
            if (!snap_lines.grid_snap.SnapEnabled) return;

            Point3D cur_obj_center = (cur_obj_max + cur_obj_min) * 0.5f;

            for (int i = 0; i < snap_align_y.Length; i++)
            {
                if (snap_lines.snap2objectboundaries)
                {
                    // Boundary and center tests anchor the guide at the box center in XZ; the
                    // snap-point test anchors it at the origin.
                    UpdateSnapLinesY(snap_lines, i, cur_obj_min.Y, cur_obj_center.X, cur_obj_center.Z);
                    UpdateSnapLinesY(snap_lines, i, cur_obj_max.Y, cur_obj_center.X, cur_obj_center.Z);
                }
                if (snap_lines.snap2objectcenters)
                {
                    UpdateSnapLinesY(snap_lines, i, cur_obj_center.Y, cur_obj_center.X, cur_obj_center.Z);
                }
                if (snap_lines.snap2snappoints)
                {
                    UpdateSnapLinesY(snap_lines, i, cur_obj_origo.Y, cur_obj_origo.X, cur_obj_origo.Z);
                }
            }

            if (snap_lines.grid_snap.Snap2GridLines)
            {
                UpdateSnapGridLineY(snap_lines, cur_obj_min.Y);
                UpdateSnapGridLineY(snap_lines, cur_obj_max.Y);
            }
            if (snap_lines.grid_snap.Snap2GridCenters)
            {
                UpdateSnapGridLineY(snap_lines, cur_obj_center.Y);
            }

            if (snap_lines.snap2snaplines)
            {
                UpdateSnapLinesFree(snap_lines, cur_obj_origo.ToVector3());
            }

            if (snap_lines.snap2snapwalls)
            {
                UpdateSnapLinesWalls(snap_lines, cur_obj_origo.ToVector3());
            }
        }

        /// <summary>
        /// The vertex buffer is created on first Draw and reused; colorcount records how many
        /// colors it currently holds, so SetColors can skip rebuilding them.
        /// </summary>
        private static VConfigData.DXUtils.SimpleVertexBuffer vb = null;
        private static int colorcount = 0;

        static void InitLines()
        {
            if (vb == null)
            {
                vb = new VConfigData.DXUtils.SimpleVertexBuffer(8);
                SetColors(8);
            }
        }

        /// <summary>
        /// Rebuilds the color list only when the needed count changes, giving one gray color per
        /// vertex.
        /// </summary>
        private static void SetColors(int count)
        {
            if (count == colorcount) return;

            colorcount = count;

            vb.ResetColors();
            for (int i = 0; i < count; i++)
            {
                vb.AddColor(Color.Gray.ToArgb());
            }
        }

        /// <summary>
        /// Builds the vertex list for every active guide, two vertices per segment, then draws them
        /// as a line list.
        /// </summary>
        public static void Draw(SnapLines3D snap_lines)
        {
            int count = 0;

            if (vb == null) InitLines();

            // The X and Z guides lie flat at the scene's work level; the Y guide lies at the
            // snapped height.
            float work_level = DB.CurrentScene.work_level;

            vb.ResetPositions();
            // A guide is drawn only if its span has distinct ends, which skips the (0, 0) spans
            // stored for grid snaps and hidden targets.
            if (snap_lines.snap_x && snap_lines.line_x.X != snap_lines.line_x.Y)
            {
                // Each end is pushed out by five snap spacings, so the guide reaches visibly past
                // both objects.
                vb.AddPosition(new Vector3(snap_lines.x, work_level, snap_lines.line_x.X - snap_lines.snap_spacing * 5));
                vb.AddPosition(new Vector3(snap_lines.x, work_level, snap_lines.line_x.Y + snap_lines.snap_spacing * 5));
                count++;
            }

            if (snap_lines.snap_z && snap_lines.line_z.X != snap_lines.line_z.Y)
            {
                vb.AddPosition(new Vector3(snap_lines.line_z.X - snap_lines.snap_spacing * 5, work_level, snap_lines.z));
                vb.AddPosition(new Vector3(snap_lines.line_z.Y + snap_lines.snap_spacing * 5, work_level, snap_lines.z));
                count++;
            }

            if (snap_lines.snap_y && snap_lines.line_y_a != snap_lines.line_y_b)
            {
                vb.AddPosition(new Vector3(snap_lines.line_y_a.X, snap_lines.y, snap_lines.line_y_a.Y));
                vb.AddPosition(new Vector3(snap_lines.line_y_b.X, snap_lines.y, snap_lines.line_y_b.Y));
                count++;
            }

            if (snap_lines.snap_free && snap_lines.line_free_a != snap_lines.line_free_b)
            {
                vb.AddPosition(snap_lines.line_free_a);
                vb.AddPosition(snap_lines.line_free_b);
                count++;
            }

            // The wall is outlined as four edges of a vertical rectangle, with corners a, (b.X,
            // a.Y, b.Z), b and (a.X, b.Y, a.Z); each edge repeats its shared corner because a line
            // list needs two vertices per segment.
            if (snap_lines.snap_wall)
            {
                Vector3 a = snap_lines.snap_wall_snapitem.start_point;
                Vector3 b = snap_lines.snap_wall_snapitem.end_point;

                vb.AddPosition(a);
                vb.AddPosition(new Vector3(b.X, a.Y, b.Z));

                vb.AddPosition(new Vector3(b.X, a.Y, b.Z));
                vb.AddPosition(b);

                vb.AddPosition(b);
                vb.AddPosition(new Vector3(a.X, b.Y, a.Z));

                vb.AddPosition(new Vector3(a.X, b.Y, a.Z));
                vb.AddPosition(a);

                count+=4;
            }

            if (count > 0)
            {
                // count counts segments, and each segment has two vertices, so the color count
                // must be twice it to match the positions.
                SetColors(count * 2);

                VConfigData.DXUtils.FFHelpers.State state = new VConfigData.DXUtils.FFHelpers.State();

                DB.SceneRenderer.PushWorld(Matrix.Identity);

                // The first pass uses the default depth test, and the second uses Greater, which
                // passes only where the line lies behind existing geometry. Together they draw the
                // guide both in front of and behind objects.
                VConfigData.DXUtils.FFHelpers.Draw(vb, state, VConfigData.DXUtils.PrimitiveMode.LineList);

                state.ZFunc = VConfigData.DXUtils.FFHelpers.Compare.Greater;
                VConfigData.DXUtils.FFHelpers.Draw(vb, state, VConfigData.DXUtils.PrimitiveMode.LineList);

                DB.SceneRenderer.PopWorld();
            }

        }

	}
}
