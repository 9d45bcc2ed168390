using System;
using System.Collections.Generic;
using SlimDX;

namespace VConfig.Graphics3D.GeoTools
{
	/// <summary>
	/// Objects stored at points, found again by distance. The tree grows when points fall outside it and
	/// splits nodes holding more than a few objects, down to a minimum node size.
	/// </summary>
	public class PointOctree<T>
	{
		private const int MaxObjects = 8;

		private class Node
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

			public int ChildIndex(Vector3 p)
			{
				return (p.X <= Center.X ? 0 : 1) + (p.Y >= Center.Y ? 0 : 4) + (p.Z <= Center.Z ? 0 : 2);
			}
		}

		private Node root;
		private readonly float minSize;

		public int Count { get; private set; }

		public PointOctree(float initialWorldSize, Vector3 initialWorldPos, float minNodeSize)
		{
			minSize = Math.Min(minNodeSize, initialWorldSize);
			root = new Node(initialWorldPos, initialWorldSize);
		}

		public void Add(T obj, Vector3 pos)
		{
			int grow = 0;
			while (!root.Contains(pos) && grow++ < 20)
				Grow(pos - root.Center);
			Add(root, obj, pos);
			Count++;
		}

		private void Add(Node node, T obj, Vector3 pos)
		{
			while (node.Children != null)
				node = node.Children[node.ChildIndex(pos)];
			node.Objects.Add(new KeyValuePair<T, Vector3>(obj, pos));
			if (node.Objects.Count > MaxObjects && node.Size * 0.5f >= minSize)
			{
				float q = node.Size * 0.25f;
				node.Children = new Node[8];
				for (int i = 0; i < 8; i++)
					node.Children[i] = new Node(node.Center + new Vector3((i & 1) == 0 ? -q : q, (i & 4) == 0 ? q : -q, (i & 2) == 0 ? -q : q), node.Size * 0.5f);
				List<KeyValuePair<T, Vector3>> objects = node.Objects;
				node.Objects = new List<KeyValuePair<T, Vector3>>();
				foreach (KeyValuePair<T, Vector3> o in objects)
					node.Children[node.ChildIndex(o.Value)].Objects.Add(o);
			}
		}

		private void Grow(Vector3 direction)
		{
			float h = root.Size * 0.5f;
			Vector3 center = root.Center + new Vector3(direction.X >= 0 ? h : -h, direction.Y >= 0 ? h : -h, direction.Z >= 0 ? h : -h);
			Node old = root;
			root = new Node(center, old.Size * 2);
			List<KeyValuePair<T, Vector3>> all = new List<KeyValuePair<T, Vector3>>();
			Collect(old, all);
			foreach (KeyValuePair<T, Vector3> o in all)
				Add(root, o.Key, o.Value);
		}

		private static void Collect(Node node, List<KeyValuePair<T, Vector3>> list)
		{
			list.AddRange(node.Objects);
			if (node.Children != null)
				foreach (Node c in node.Children)
					Collect(c, list);
		}

		public bool Remove(T obj)
		{
			if (Remove(root, obj))
			{
				Count--;
				return true;
			}
			return false;
		}

		private static bool Remove(Node node, T obj)
		{
			for (int i = 0; i < node.Objects.Count; i++)
				if (EqualityComparer<T>.Default.Equals(node.Objects[i].Key, obj))
				{
					node.Objects.RemoveAt(i);
					return true;
				}
			if (node.Children != null)
				foreach (Node c in node.Children)
					if (Remove(c, obj))
						return true;
			return false;
		}

		public List<T> GetNearby(Vector3 position, float maxDistance)
		{
			List<T> result = new List<T>();
			GetNearbyNonAlloc(position, maxDistance, result);
			return result;
		}

		/// <summary>
		/// Fills result (cleared first) with the objects within maxDistance of position.
		/// </summary>
		public void GetNearbyNonAlloc(Vector3 position, float maxDistance, List<T> result)
		{
			result.Clear();
			GetNearby(root, position, maxDistance, result);
		}

		private static void GetNearby(Node node, Vector3 p, float dist, List<T> result)
		{
			float h = node.Size * 0.5f + dist;
			if (Math.Abs(p.X - node.Center.X) > h || Math.Abs(p.Y - node.Center.Y) > h || Math.Abs(p.Z - node.Center.Z) > h)
				return;
			float d2 = dist * dist;
			foreach (KeyValuePair<T, Vector3> o in node.Objects)
			{
				float dx = o.Value.X - p.X, dy = o.Value.Y - p.Y, dz = o.Value.Z - p.Z;
				if (dx * dx + dy * dy + dz * dz <= d2)
					result.Add(o.Key);
			}
			if (node.Children != null)
				foreach (Node c in node.Children)
					GetNearby(c, p, dist, result);
		}
	}
}
