using System;
using SlimDX;

namespace VConfig.Graphics3D
{
    /// <summary>
    /// Axis aligned bounding box. A new or reset box is empty (invalid) until a point is added.
    /// </summary>
    public partial class AABBox
    {
        Vector3 _min, _max;
        bool dirty = true;
        Vector3 center;
        float radius;

        public Vector3 min { get { return _min; } set { _min = value; dirty = true; } }
        public Vector3 max { get { return _max; } set { _max = value; dirty = true; } }

        public AABBox()
        {
            Reset();
        }

        public AABBox(Vector3 min, Vector3 max)
        {
            this.min = min;
            this.max = max;
        }

        public void Reset()
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        }

        public bool IsValid()
        {
            return _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;
        }

        public float width { get { return _max.X - _min.X; } }
        public float height { get { return _max.Y - _min.Y; } }
        public float depth { get { return _max.Z - _min.Z; } }

        public void Expand(Vector3 v)
        {
            min = Vector3.Minimize(_min, v);
            max = Vector3.Maximize(_max, v);
        }

        public void Expand(AABBox box)
        {
            if (box == null || !box.IsValid()) return;
            Expand(box.min);
            Expand(box.max);
        }

        /// <summary>
        /// Expands by the corners of box transformed by transform.
        /// </summary>
        public void ExpandTransformed(AABBox box, Matrix transform)
        {
            if (box == null || !box.IsValid()) return;
            foreach (Vector3 v in box.GetCorners())
                Expand(Vector3.TransformCoordinate(v, transform));
        }

        /// <summary>
        /// Recomputes the center and radius after the box changed.
        /// </summary>
        public void ProcessDirty()
        {
            if (!dirty) return;
            center = (_min + _max) * 0.5f;
            radius = IsValid() ? (_max - _min).Length() * 0.5f : 0;
            dirty = false;
        }

        public Vector3 GetCenter()
        {
            ProcessDirty();
            return center;
        }

        /// <summary>
        /// Radius of the sphere around the center through the corners.
        /// </summary>
        public float GetRadius()
        {
            ProcessDirty();
            return radius;
        }

        public Vector3[] GetCorners()
        {
            return new Vector3[]
            {
                new Vector3(_min.X, _min.Y, _min.Z),
                new Vector3(_max.X, _min.Y, _min.Z),
                new Vector3(_min.X, _max.Y, _min.Z),
                new Vector3(_max.X, _max.Y, _min.Z),
                new Vector3(_min.X, _min.Y, _max.Z),
                new Vector3(_max.X, _min.Y, _max.Z),
                new Vector3(_min.X, _max.Y, _max.Z),
                new Vector3(_max.X, _max.Y, _max.Z),
            };
        }

        public bool Contain(Vector3 v)
        {
            return v.X >= _min.X && v.X <= _max.X && v.Y >= _min.Y && v.Y <= _max.Y && v.Z >= _min.Z && v.Z <= _max.Z;
        }

        public bool Intersect(AABBox box)
        {
            return _min.X <= box._max.X && _max.X >= box._min.X
                && _min.Y <= box._max.Y && _max.Y >= box._min.Y
                && _min.Z <= box._max.Z && _max.Z >= box._min.Z;
        }

        /// <summary>
        /// Ray test. dist comes in as the farthest distance of interest and goes out as the distance where the ray
        /// enters the box (0 when it starts inside), both in units of raydir.
        /// </summary>
        public bool Intersect(ref float dist, Vector3 raydir, Vector3 rayorig)
        {
            float tnear = float.MinValue, tfar = float.MaxValue;
            float[] o = { rayorig.X, rayorig.Y, rayorig.Z };
            float[] d = { raydir.X, raydir.Y, raydir.Z };
            float[] lo = { _min.X, _min.Y, _min.Z };
            float[] hi = { _max.X, _max.Y, _max.Z };
            for (int a = 0; a < 3; a++)
            {
                if (d[a] == 0)
                {
                    if (o[a] < lo[a] || o[a] > hi[a])
                        return false;
                    continue;
                }
                float t1 = (lo[a] - o[a]) / d[a];
                float t2 = (hi[a] - o[a]) / d[a];
                tnear = Math.Max(tnear, Math.Min(t1, t2));
                tfar = Math.Min(tfar, Math.Max(t1, t2));
            }
            if (tnear > tfar || tfar < 0)
                return false;
            tnear = Math.Max(tnear, 0);
            if (tnear > dist)
                return false;
            dist = tnear;
            return true;
        }

        public AABBox Clone()
        {
            return new AABBox(_min, _max);
        }
    }
}
