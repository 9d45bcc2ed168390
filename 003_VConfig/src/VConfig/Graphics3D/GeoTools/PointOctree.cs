using System.Collections.Generic;
using SlimDX;

namespace VConfig.Graphics3D.GeoTools
{
	/// <summary>
	/// Loose point octree: finds the objects stored at points near a position. Grows when a point falls outside.
	/// </summary>
	public class PointOctree<T>
	{
		const int NodeCapacity = 8;

		class Node
		{
			public Vector3 Center;
			public float Size;
			public List<KeyValuePair<T, Vector3>> Items = new List<KeyValuePair<T, Vector3>>();
			public Node[] Children;

			public bool Contains(Vector3 p)
			{
				float h = Size / 2;
				return p.X >= Center.X - h && p.X <= Center.X + h && p.Y >= Center.Y - h && p.Y <= Center.Y + h && p.Z >= Center.Z - h && p.Z <= Center.Z + h;
			}

			public int ChildIndex(Vector3 p)
			{
				return (p.X <= Center.X ? 0 : 1) + (p.Y <= Center.Y ? 0 : 2) + (p.Z <= Center.Z ? 0 : 4);
			}
		}

		Node root;
		readonly float minNodeSize;
		readonly Dictionary<T, Node> leafOf = new Dictionary<T, Node>();

		public PointOctree(float initialWorldSize, Vector3 initialWorldPos, float minNodeSize)
		{
			this.minNodeSize = minNodeSize;
			root = new Node { Center = initialWorldPos, Size = initialWorldSize };
		}

		public void Add(T obj, Vector3 pos)
		{
			while (!root.Contains(pos))
				Grow(pos);
			Add(root, obj, pos);
		}

		void Add(Node node, T obj, Vector3 pos)
		{
			while (node.Children != null)
				node = node.Children[node.ChildIndex(pos)];
			node.Items.Add(new KeyValuePair<T, Vector3>(obj, pos));
			leafOf[obj] = node;
			if (node.Items.Count > NodeCapacity && node.Size / 2 >= minNodeSize)
			{
				node.Children = new Node[8];
				float q = node.Size / 4;
				for (int i = 0; i < 8; i++)
					node.Children[i] = new Node
					{
						Size = node.Size / 2,
						Center = new Vector3(node.Center.X + ((i & 1) != 0 ? q : -q), node.Center.Y + ((i & 2) != 0 ? q : -q), node.Center.Z + ((i & 4) != 0 ? q : -q)),
					};
				var items = node.Items;
				node.Items = new List<KeyValuePair<T, Vector3>>();
				foreach (var item in items)
					Add(node, item.Key, item.Value);
			}
		}

		// doubles the root towards the point, the old root becoming one of the new root's children
		void Grow(Vector3 towards)
		{
			float h = root.Size / 2;
			var center = new Vector3(root.Center.X + (towards.X >= root.Center.X ? h : -h), root.Center.Y + (towards.Y >= root.Center.Y ? h : -h), root.Center.Z + (towards.Z >= root.Center.Z ? h : -h));
			var grown = new Node { Center = center, Size = root.Size * 2, Children = new Node[8] };
			int oldIndex = grown.ChildIndex(root.Center);
			float q = root.Size / 2;
			for (int i = 0; i < 8; i++)
				grown.Children[i] = i == oldIndex ? root : new Node
				{
					Size = root.Size,
					Center = new Vector3(center.X + ((i & 1) != 0 ? q : -q), center.Y + ((i & 2) != 0 ? q : -q), center.Z + ((i & 4) != 0 ? q : -q)),
				};
			root = grown;
		}

		/// <summary>Removes the object; whether it was there.</summary>
		public bool Remove(T obj)
		{
			Node node;
			if (!leafOf.TryGetValue(obj, out node)) return false;
			leafOf.Remove(obj);
			var cmp = EqualityComparer<T>.Default;
			node.Items.RemoveAll(item => cmp.Equals(item.Key, obj));
			return true;
		}

		/// <summary>The objects whose points lie within maxDistance of position.</summary>
		public List<T> GetNearby(Vector3 position, float maxDistance)
		{
			var result = new List<T>();
			GetNearbyNonAlloc(position, maxDistance, result);
			return result;
		}

		/// <summary>As GetNearby, into the given list (cleared first).</summary>
		public void GetNearbyNonAlloc(Vector3 position, float maxDistance, List<T> result)
		{
			result.Clear();
			Collect(root, position, maxDistance, result);
		}

		static void Collect(Node node, Vector3 p, float d, List<T> result)
		{
			float h = node.Size / 2 + d;
			if (p.X < node.Center.X - h || p.X > node.Center.X + h || p.Y < node.Center.Y - h || p.Y > node.Center.Y + h || p.Z < node.Center.Z - h || p.Z > node.Center.Z + h)
				return;
			foreach (var item in node.Items)
			{
				float dx = item.Value.X - p.X, dy = item.Value.Y - p.Y, dz = item.Value.Z - p.Z;
				if (dx * dx + dy * dy + dz * dz <= d * d) result.Add(item.Key);
			}
			if (node.Children != null)
				foreach (var c in node.Children)
					Collect(c, p, d, result);
		}
	}
}
