using System;
using System.Collections.Generic;
using SlimDX;

namespace VConfigData.Graphics3D.GeoTools
{
    /// <summary>
    /// Octree of objects at points, for finding the objects near a point. It grows when a point falls outside it.
    /// </summary>
    public class PointOctree<T>
    {
        const int NodeCapacity = 8;

        class Node
        {
            public Vector3 Center;
            public float Size;
            public List<KeyValuePair<T, Vector3>> Objects = new List<KeyValuePair<T, Vector3>>();
            public Node[] Children;

            public Node(Vector3 center, float size)
            {
                Center = center;
                Size = size;
            }

            public bool Contains(Vector3 p)
            {
                float h = Size * 0.5f;
                return Math.Abs(p.X - Center.X) <= h && Math.Abs(p.Y - Center.Y) <= h && Math.Abs(p.Z - Center.Z) <= h;
            }

            public int Octant(Vector3 p)
            {
                return (p.X >= Center.X ? 1 : 0) + (p.Y >= Center.Y ? 2 : 0) + (p.Z >= Center.Z ? 4 : 0);
            }

            public void MakeChildren()
            {
                Children = new Node[8];
                float q = Size * 0.25f;
                for (int i = 0; i < 8; i++)
                    Children[i] = new Node(Center + new Vector3((i & 1) != 0 ? q : -q, (i & 2) != 0 ? q : -q, (i & 4) != 0 ? q : -q), Size * 0.5f);
            }

            public void Add(T obj, Vector3 p, float minsize)
            {
                if (Children != null)
                {
                    Children[Octant(p)].Add(obj, p, minsize);
                    return;
                }
                Objects.Add(new KeyValuePair<T, Vector3>(obj, p));
                if (Objects.Count > NodeCapacity && Size * 0.5f >= minsize)
                {
                    MakeChildren();
                    foreach (var o in Objects)
                        Children[Octant(o.Value)].Add(o.Key, o.Value, minsize);
                    Objects.Clear();
                }
            }

            public bool Remove(T obj, Vector3 p)
            {
                if (Children != null)
                    return Children[Octant(p)].Remove(obj, p);
                int i = Objects.FindIndex(o => EqualityComparer<T>.Default.Equals(o.Key, obj));
                if (i < 0) return false;
                Objects.RemoveAt(i);
                return true;
            }

            public void GetNearby(Vector3 p, float dist, List<T> result)
            {
                float h = Size * 0.5f + dist;
                if (Math.Abs(p.X - Center.X) > h || Math.Abs(p.Y - Center.Y) > h || Math.Abs(p.Z - Center.Z) > h)
                    return;
                if (Children != null)
                {
                    foreach (var c in Children)
                        c.GetNearby(p, dist, result);
                    return;
                }
                float distsq = dist * dist;
                foreach (var o in Objects)
                    if ((o.Value - p).LengthSquared() <= distsq)
                        result.Add(o.Key);
            }
        }

        Node root;
        readonly float minNodeSize;
        readonly Dictionary<T, Vector3> positions = new Dictionary<T, Vector3>();

        public PointOctree(float initialWorldSize, Vector3 initialWorldPos, float minNodeSize)
        {
            this.minNodeSize = Math.Min(minNodeSize, initialWorldSize);
            root = new Node(initialWorldPos, initialWorldSize);
        }

        public void Add(T obj, Vector3 position)
        {
            while (!root.Contains(position))
            {
                // double the root towards the point; the old root becomes one of the new root's octants
                float h = root.Size * 0.5f;
                var grown = new Node(root.Center + new Vector3(position.X >= root.Center.X ? h : -h, position.Y >= root.Center.Y ? h : -h, position.Z >= root.Center.Z ? h : -h), root.Size * 2);
                grown.MakeChildren();
                grown.Children[grown.Octant(root.Center)] = root;
                root = grown;
            }
            root.Add(obj, position, minNodeSize);
            positions[obj] = position;
        }

        public bool Remove(T obj)
        {
            Vector3 p;
            if (!positions.TryGetValue(obj, out p))
                return false;
            positions.Remove(obj);
            return root.Remove(obj, p);
        }

        /// <summary>
        /// Objects within maxDistance of position.
        /// </summary>
        public List<T> GetNearby(Vector3 position, float maxDistance)
        {
            var result = new List<T>();
            root.GetNearby(position, maxDistance, result);
            return result;
        }

        /// <summary>
        /// Fills nearBy (cleared first) with the objects within maxDistance of position.
        /// </summary>
        public void GetNearbyNonAlloc(Vector3 position, float maxDistance, List<T> nearBy)
        {
            nearBy.Clear();
            root.GetNearby(position, maxDistance, nearBy);
        }
    }
}
