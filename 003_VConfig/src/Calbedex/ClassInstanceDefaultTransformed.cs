/*
 * Gives a placeable scene item a transform (translation, rotation, scale) and keeps it in step
 * with its Level variable, drag and rotate gestures, and four line snap items. LinkVariables binds
 * the transform to the "Transform" variable and subscribes to Level changes, so it must run before
 * any move or rotation. Moves call InitMove and then MoveTo; rotations call RotateInit and then
 * Rotate. Each first call stores state (offset, matrix_init, plane_angle) that the calls after it
 * read. Each move or rotation ends in UpdateSnapItems, which rebuilds the snap edges from the
 * local bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;

using VConfig.Graphics3D;
using VConfig.Data;

namespace Calbedex
{
    public abstract class ClassInstanceDefaultTransformed : ClassInstanceDefault
    {
        public ClassInstanceDefaultTransformed() : base() { }
        public ClassInstanceDefaultTransformed(ItemClass ips) : base(ips) { }

        Transform _Transformation = new Transform();
        public Transform Transformation {
            get { return _Transformation; } set { _Transformation = value; }
        }

        public override void LinkVariables() {
            base.LinkVariables();

            // Replaces the default Transform with the instance found among Variables, so later
            // edits to _Transformation change that variable's data.
            Transformation = (Transform)Tools.FindVarInstance( Variables, "Transform");
            Level.ValueChanged += new EventHandler( Level_ValueChanged);
        }

        /// <summary>
        /// Copies Level into translation Y, so a height set elsewhere moves the item; MoveTo writes
        /// Y back into Level the other way.
        /// </summary>
        void Level_ValueChanged( object sender, EventArgs e) {
            _Transformation.Translate.Y = (float)Level.Value;
        }

        /// <summary>
        /// Keeps exactly four LineSnapItem entries, reusing ones already present and trimming
        /// extras. It then points them at the box's X/Z footprint edges, taken at local height
        /// Level and transformed to world space.
        /// </summary>
        protected virtual void UpdateSnapItems() {
            const int count = 4;
            for (int i = 0; i < count; i++) {
                if (snap_items.Count <= i) snap_items.Add( null);
                if (!(snap_items[i] is Graphics3D.LineSnapItem))
                    snap_items[i] = new Graphics3D.LineSnapItem( this, i);
            }
            if (snap_items.Count > count)
                snap_items.RemoveRange( count, snap_items.Count - count);

            Vector3[] vecs = new Vector3[ count];
            AABBox aabox = GetLocalAABBox();
            Matrix matrix = GetTransform();
            // Corners run min/min, max/min, max/max, min/max in X/Z, which walks once around the
            // rectangle.
            vecs[0] = Vector3.TransformCoordinate( new Vector3( aabox.min.X, (float)Level.Value, aabox.min.Z), matrix);
            vecs[1] = Vector3.TransformCoordinate( new Vector3( aabox.max.X, (float)Level.Value, aabox.min.Z), matrix);
            vecs[2] = Vector3.TransformCoordinate( new Vector3( aabox.max.X, (float)Level.Value, aabox.max.Z), matrix);
            vecs[3] = Vector3.TransformCoordinate( new Vector3( aabox.min.X, (float)Level.Value, aabox.max.Z), matrix);

            // Edge i joins corner i to corner (i+1)&3, so edge 3 closes the loop back to corner 0.
            for (int i = 0; i < count; i++) {
                ((Graphics3D.LineSnapItem)snap_items[i]).start_point = vecs[i];
                ((Graphics3D.LineSnapItem)snap_items[i]).end_point = vecs[(i + 1) & 3];
            }
        }

        Vector3 offset;

        public override Vector3 GetRawPosition() { return raw_position; }

        public override void InitMove( Vector3 ref_point) {
            // For example, translation (5,0,5) grabbed at (4,0,4) gives offset (1,0,1), so the
            // item keeps its distance from the cursor instead of jumping onto it.
            offset = _Transformation.Translate.Vec - ref_point;
        }

        Vector3 raw_position;

        /// <summary>
        /// raw_position holds the unsnapped position that GetRawPosition returns. Only X and Z go
        /// through the grid snap, and Level then follows the resulting Y.
        /// </summary>
        public override void MoveTo( Vector3 point, GridSnap gridsnap) {
            raw_position.Y = point.Y + offset.Y;
            raw_position.X = point.X + offset.X;
            raw_position.Z = point.Z + offset.Z;
            _Transformation.Translate.Vec = gridsnap.DoSnapXZ( raw_position, false);
            Level.Value = _Transformation.Translate.Y;
            UpdateSnapItems();
        }

        public override bool MoveOnDrag { get { return true; } }

        /// <summary>
        /// Adds the four bottom (min Y) corners in world space; a hidden item adds none.
        /// </summary>
        public override void GetSelectPoints( ref List<Vector3> points) {
            if (!Visible.Value) return;
            AABBox aabox = GetLocalAABBox();
            Vector3 min = aabox.min, max = aabox.max;
            Matrix matrix = GetTransform();
            points.Add( Vector3.TransformCoordinate( new Vector3( min.X, min.Y, min.Z), matrix));
            points.Add( Vector3.TransformCoordinate( new Vector3( min.X, min.Y, max.Z), matrix));
            points.Add( Vector3.TransformCoordinate( new Vector3( max.X, min.Y, min.Z), matrix));
            points.Add( Vector3.TransformCoordinate( new Vector3( max.X, min.Y, max.Z), matrix));
        }

        Matrix matrix_init = Matrix.Identity;
        float plane_angle;

        /// <summary>
        /// plane_angle counts as a turn about Y only when the axis is within 0.95 of ±Y; a downward
        /// axis negates the angle, and any other axis gives 0.
        /// </summary>
        public override void RotateInit() {
            matrix_init = _Transformation.GetMatrix();
            if (_Transformation.Rotate.Axis.Y > 0.95)
                plane_angle = (float)_Transformation.Rotate.Angle;
            else if (_Transformation.Rotate.Axis.Y < -0.95)
                plane_angle = -(float)_Transformation.Rotate.Angle;
            else
                plane_angle = 0;
        }

        public override void Rotate( Quaternion rot_quat, Vector3 rotate_center) {
            Matrix rot_matrix = Matrix.RotationQuaternion( rot_quat);
            // Builds on matrix_init rather than the current matrix, so each call applies the whole
            // rotation since RotateInit instead of adding to the last call. The pivot is moved to
            // the origin, rotated, and moved back.
            Matrix transform = matrix_init * Matrix.Translation( -rotate_center) * rot_matrix * Matrix.Translation( rotate_center);
            _Transformation.SetTransform( transform, true);

            // Recovers the plane angle from where the X axis lands. Acos gives a size in 0 to π,
            // and the Y part of the cross product gives the turn direction.
            Vector3 dir = new Vector3( 1, 0, 0), normal = Vector3.Normalize( Vector3.TransformNormal( dir, transform));
            float dotp = Vector3.Dot( dir, normal);
            float angle = (float)Math.Acos( dotp);

            Vector3 cross = Vector3.Cross( dir, normal);
            float sign = Vector3.Dot( cross, new Vector3( 0, 1, 0));
            plane_angle = sign > 0 ? angle : -angle;

            UpdateSnapItems();
        }

        public override void SetRotationInPlane( float angle) {
            plane_angle = angle;
            _Transformation.Rotate.Axis.Vec = new Vector3( 0, 1, 0);
            _Transformation.Rotate.Angle = angle;
            UpdateSnapItems();
        }

        public override float GetRotationInPlane() { return plane_angle; }

        public override Vector3 GetWCenter() {
            return Vector3.TransformCoordinate( GetLocalAABBox().GetCenter(), GetTransform());
        }

        /// <summary>
        /// Half the box diagonal, scaled per axis; rotation and translation leave this length
        /// unchanged.
        /// </summary>
        public override float GetWRadius() {
            AABBox aabox = GetLocalAABBox();
            Vector3 r = aabox.GetCenter() - aabox.min;
            r.X *= (float)Transformation.Scale.X;
            r.Y *= (float)Transformation.Scale.Y;
            r.Z *= (float)Transformation.Scale.Z;
            return r.Length();
        }

        public override Vector3 GetPosition() { return _Transformation.Translate.Vec; }

        protected Matrix GetTransform() { return _Transformation.GetMatrix(); }
    }
}
