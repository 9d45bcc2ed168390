using System.Collections.Generic;

namespace VConfig.Data
{
	/// <summary>
	/// A group of visuals of a scene; groups nest (a group's ParentGroup). Selecting one member selects the group.
	/// Members register themselves when their ParentGroup is set; the group keeps them so that ungrouping can be undone.
	/// </summary>
	public class ItemGroup : IVisualGroupItem
	{
		public Scene scene;
		public string Name = "Group";
		private ItemGroup _ParentGroup;
		private List<IVisualGroupItem> members = new List<IVisualGroupItem>();

		public ItemGroup(Scene scene)
		{
			this.scene = scene;
		}

		public ItemGroup ParentGroup
		{
			get { return _ParentGroup; }
			set
			{
				_ParentGroup = value;
				if (value != null)
					value.Register(this);
			}
		}

		/// <summary>
		/// Called by a member when its ParentGroup is set to this group.
		/// </summary>
		public void Register(IVisualGroupItem member)
		{
			if (!members.Contains(member))
				members.Add(member);
		}

		private static IVisualGroupItem Top(IVisualGroupItem item)
		{
			while (item.ParentGroup != null)
				item = item.ParentGroup;
			return item;
		}

		/// <summary>
		/// Groups the visuals: each one's outermost group (or the visual itself) becomes a member of this group.
		/// </summary>
		public void AddIVisuals(List<IVisual> visuals)
		{
			foreach (IVisual v in visuals)
			{
				IVisualGroupItem top = Top(v);
				if (top != this)
					top.ParentGroup = this;
			}
		}

		/// <summary>
		/// All visuals of the group and of its sub groups.
		/// </summary>
		public List<IVisual> GetIVisuals()
		{
			List<IVisual> res = new List<IVisual>();
			foreach (IVisualGroupItem m in members)
			{
				if (m.ParentGroup != this)
					continue;
				if (m is ItemGroup)
					res.AddRange(((ItemGroup)m).GetIVisuals());
				else
					res.Add((IVisual)m);
			}
			return res;
		}

		/// <summary>
		/// The visuals that are direct members.
		/// </summary>
		public List<IVisual> GetMembers()
		{
			List<IVisual> res = new List<IVisual>();
			foreach (IVisualGroupItem m in members)
				if (m is IVisual && m.ParentGroup == this)
					res.Add((IVisual)m);
			return res;
		}

		/// <summary>
		/// Ungroups: the members leave the group but are remembered (Relink brings them back).
		/// </summary>
		public void Erase()
		{
			foreach (IVisualGroupItem m in members)
				if (m.ParentGroup == this)
					m.ParentGroup = null;
		}

		/// <summary>
		/// Removes the group for good (undo of grouping).
		/// </summary>
		public void Delete()
		{
			Erase();
			members.Clear();
		}

		/// <summary>
		/// Takes the remembered members back (the group is in the scene again).
		/// </summary>
		public void Relink()
		{
			foreach (IVisualGroupItem m in members)
				m.ParentGroup = this;
		}

		/// <summary>
		/// The outermost groups of the visuals.
		/// </summary>
		public static List<ItemGroup> FindTopGroups(List<IVisual> visuals)
		{
			List<ItemGroup> res = new List<ItemGroup>();
			foreach (IVisual v in visuals)
			{
				IVisualGroupItem top = Top(v);
				if (top is ItemGroup && !res.Contains((ItemGroup)top))
					res.Add((ItemGroup)top);
			}
			return res;
		}

		/// <summary>
		/// True if one of the visuals is in no group.
		/// </summary>
		public static bool HasUnGrouped(List<IVisual> visuals)
		{
			foreach (IVisual v in visuals)
				if (v.ParentGroup == null)
					return true;
			return false;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
