/*
 * Represents a wall as a line segment for snapping visuals. FindWallSnap picks the nearest wall by
 * projecting a point onto each wall's vertical plane and clamping it to the segment's box.
 * Attached Wall Item visuals with Alignment set are turned to the wall's direction. Callers
 * bracket endpoint edits with StartUpdate and EndUpdate so that attachments move and turn with the
 * wall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SlimDX;
using System.Xml;
using VConfig.Data;
using VConfig.Graphics3D;

namespace Calbedex.Graphics3D
{
    public class WallSnapItem : ISnapItem
    {
        public Vector3 start_point;
        public Vector3 end_point;

        public Vector3 GetNormal()
        {
            // Gives the horizontal normal, e.g. start (1,0,0) and end (0,0,0) give (1,0,0)×(0,1,0)
            // = (0,0,1).
            Vector3 N = Vector3.Cross(start_point - end_point, new Vector3(0, 1, 0));
            N.Normalize();
            return N;
        }

        public enum Kind
        {
            None,
            Inside,
            Outside,
        }
        public Kind kind;

        private int _ID = -1; // is set in constructor
        [Browsable(false)]
        public int ID { get { return _ID; } }

        IVisual vis;

        /// <summary>
        /// Holds the visuals snapped to this wall. AddAttachment keeps each one only once, and
        /// EndUpdate moves them.
        /// </summary>
        List<IVisual> attachments = new List<IVisual>();

        public WallSnapItem(IVisual vis, int in_ID)
        {
            this.vis = vis;
            _ID = in_ID;
        }

        public ISnapInstance CreateInstance(Vector3 o, Vector3 dir)
        {
            return null;
        }

        public IVisual GetIVisual() { return vis; }

        public void Load(XmlNode node)
        {
            start_point = ToolsIO.GetVector3(node, "start_point");
            end_point = ToolsIO.GetVector3(node, "end_point");
            kind = (Kind)ToolsIO.GetIntValue(node, "kind");
        }

        public void Save(XmlWriter writer)
        {
            writer.WriteStartElement("LineSnapItem");
            ToolsIO.WriteVector3(writer, "start_point", start_point);
            ToolsIO.WriteVector3(writer, "end_point", end_point);

            writer.WriteAttributeString("kind", ((int)kind).ToString());
            writer.WriteEndElement(); // LineSnapItem
        }

        public Vector3 FindSnapPoint(Vector3 point)
        {
            Vector3 N = GetNormal();
            // Removes the signed distance to the wall plane, then clamps each axis to the
            // endpoints' range. E.g. start (0,0,0) and end (4,0,0) give N = (0,0,-1), and point
            // (5,2,3) projects to (5,2,0) and clamps to (4,0,0).
            Vector3 snappoint = point - N * (Vector3.Dot(N, point) - Vector3.Dot(N, start_point));

            snappoint.X = Math.Min(snappoint.X, Math.Max(start_point.X, end_point.X));
            snappoint.X = Math.Max(snappoint.X, Math.Min(start_point.X, end_point.X));
            snappoint.Y = Math.Min(snappoint.Y, Math.Max(start_point.Y, end_point.Y));
            snappoint.Y = Math.Max(snappoint.Y, Math.Min(start_point.Y, end_point.Y));
            snappoint.Z = Math.Min(snappoint.Z, Math.Max(start_point.Z, end_point.Z));
            snappoint.Z = Math.Max(snappoint.Z, Math.Min(start_point.Z, end_point.Z));

            return snappoint;
        }

        public static WallSnapItem FindWallSnap(List<WallSnapItem> snapitems, Vector3 point, out Vector3 snappoint)
        {
            // An empty list returns null with a zero snappoint. On equal distances the earlier
            // wall wins.
            snappoint = new Vector3();
            WallSnapItem ssi = null;
            float sd = float.MaxValue;

            foreach (WallSnapItem lsi in snapitems)
            {
                Vector3 sp = lsi.FindSnapPoint(point);
                Vector3 delta = sp - point;
                float d = delta.Length();
                if (d < sd)
                {
                    ssi = lsi;
                    sd = d;
                    snappoint = sp;
                }
            }

            return ssi;
        }

        public void AddAttachment(IVisual iv)
        {
            if (IsAttached(iv))
            {
                return; // already attached
            }
            attachments.Add(iv);

            ClassInstance ci = iv as ClassInstance;
            
            if (ci != null && ci.ImplementsInterface(WallItemInterface.InterfaceName))
            {
                // The angle is atan2 of the X and Z parts of start minus end, e.g. start (0,0,0)
                // and end (4,0,0) give atan2(-4, 0) = -π/2. It is applied only when Alignment is
                // true.
                float a = (float)Math.Atan2(start_point.X - end_point.X, start_point.Z - end_point.Z);
                InterfaceInstance ai = ci.Interfaces[WallItemInterface.InterfaceName] as InterfaceInstance;
                if ((ai.GetPlaceholderValue("Alignment") as VarInstanceBoolean).Value)
                {
                    iv.SetRotationInPlane(a);
                }
            }
        }

        public bool IsAttached(IVisual iv)
        {
            return attachments.Contains(iv);
        }

        public void RemoveAttachment(IVisual iv)
        {
            attachments.Remove(iv);
        }

        private Vector3 old_start_point;
        private Vector3 old_end_point;

        /// <summary>
        /// Must run before the endpoints change, because EndUpdate compares against these saved
        /// copies.
        /// </summary>
        public void StartUpdate()
        {
            old_start_point = start_point;
            old_end_point = end_point;
        }

        public void EndUpdate()
        {
            Vector3 old_dir = old_start_point - old_end_point;
            Vector3 dir = start_point - end_point;

            // Uses the same atan2(X, Z) convention as AddAttachment, so adding it keeps aligned
            // items parallel to the wall.
            float angle_change = (float)(Math.Atan2(dir.X, dir.Z) - Math.Atan2(old_dir.X, old_dir.Z));

            Vector3 N = GetNormal();
            float d = Vector3.Dot(N, start_point);

            if (Math.Abs(Vector3.Dot(N, old_start_point) - d) < 0.001f && Math.Abs(Vector3.Dot(N, old_end_point) - d) < 0.001f)
            {
                Vector3 delta = old_dir - dir;
                if (delta.Length() > 0.001f)
                {
                    return; // translation only
                }
            }

            GridSnap gs = new GridSnap();
            // Turns off axis and free snapping and enables wall snapping only, with this item as
            // the target.
            gs.snap_lines.snap_x = gs.snap_lines.snap_y = gs.snap_lines.snap_z = gs.snap_lines.snap_free = false;
            gs.snap_lines.snap_wall = true;
            gs.snap_lines.snap_wall_snapitem = this;

            Matrix start_start = Matrix.LookAtRH(old_start_point, old_end_point, new Vector3(0, 1, 0));
            Matrix end_start = Matrix.LookAtRH(start_point, end_point, new Vector3(0, 1, 0));
            end_start.Invert();

            // The old wall's view matrix followed by the inverse of the new one carries a point
            // fixed to the old wall over to the matching place on the new wall.
            Matrix start_to_end = start_start * end_start;

            Vector3 dummy = new Vector3();
            // Iterating a copy keeps the loop valid if moving an attachment changes the list.
            foreach (IVisual iv in attachments.ToArray())
            {
                // Holds how far the transform moves this attachment. It reaches MoveTo through the
                // snap settings.
                gs.snap_lines.snap_wall_offset = Vector3.TransformCoordinate(iv.GetPosition(), start_to_end) - iv.GetPosition();

                iv.InitMove(dummy);
                iv.MoveTo(dummy, gs);

                // update rotation in plane about Z if necessary/appropiate
                ClassInstance ci = iv as ClassInstance;
                if (Math.Abs(angle_change) > 0.0001 && ci != null && ci.ImplementsInterface(WallItemInterface.InterfaceName))
                {
                    InterfaceInstance ai = ci.Interfaces[WallItemInterface.InterfaceName] as InterfaceInstance;
                    if ((ai.GetPlaceholderValue("Alignment") as VarInstanceBoolean).Value)
                    {
                        iv.SetRotationInPlane(iv.GetRotationInPlane() + angle_change);
                    }
                }
            }
        }
    }
}
