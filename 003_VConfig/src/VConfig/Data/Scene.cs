using System;
using System.Collections.Generic;
using System.Xml;
using SlimDX;
using Calbedex.Collections;

namespace VConfig.Data
{
	/// <summary>
	/// The placed contents of a class: the instances are the class's variables; the scene adds the selection,
	/// groups, globals, viewpoints, scene options, the undo history and the files of its instances.
	/// Saved inside the class node by ItemClass.Save.
	/// </summary>
	public class Scene
	{
		public class Toggle
		{
			public bool visible = true;
		}

		public ItemClass item_class;
		public Selection selection = new Selection();
		public List<ItemGroup> Groups = new List<ItemGroup>();
		public List<ClassInstance> SceneGlobals = new List<ClassInstance>();
		public List<ISceneOption> Options = new List<ISceneOption>();
		public SceneFileManager file_manager;
		public StackCommand obj_undo_commands;
		public StackCommand obj_redo_commands;
		public ItemFolder folder_viewpoints = new ItemFolder(typeof(ItemViewPoint), true);
		public float work_level = 0.0f;
		public Toggle show_auxiliary = new Toggle();
		public Plane clipping_plane = new Plane(new Vector3(0, -1, 0), 0);
		public bool clipping_plane_enabled = false;

		public event SceneChange SceneStructureChanged;

		public Scene(ItemClass item_class)
		{
			this.item_class = item_class;
			folder_viewpoints.Name = "Viewpoints";
		}

		/// <summary>
		/// The instances, groups or their links have changed: groups of the scene take their members back
		/// (after an undo) and listeners rebuild.
		/// </summary>
		public void MarkSceneStructureChanged()
		{
			foreach (ItemGroup g in Groups)
				g.Relink();
			if (SceneStructureChanged != null)
				SceneStructureChanged(this, new EventArgs());
		}

		/// <summary>
		/// A variable was added to or taken from the scene: its listeners rebuild.
		/// </summary>
		public void OnElementAdded()
		{
			MarkSceneStructureChanged();
		}

		public List<VarInstance> GetVarInstances()
		{
			return item_class.Variables;
		}

		public List<ClassInstance> GetClassInstances()
		{
			List<ClassInstance> cis = new List<ClassInstance>();
			Tools.FindClassInstances(this, ref cis);
			return cis;
		}

		/// <summary>
		/// True if the variable is placed in this scene (at any depth).
		/// </summary>
		public bool ContainsVariable(VarInstance var)
		{
			IVarContainer pc = var;
			while (pc is VarInstance)
			{
				pc = ((VarInstance)pc).ParentContainer;
				if (pc == item_class)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Runs the rules of the instance and of the class instances inside it.
		/// </summary>
		public void Execute(ClassInstance ci)
		{
			if (ci == null)
				return;
			ci.ExecuteFunctions(this);
			List<ClassInstance> inner = new List<ClassInstance>();
			Tools.FindClassInstances(ci, ref inner);
			foreach (ClassInstance c in inner)
				c.ExecuteFunctions(this);
		}

		public void ExecuteGlobals()
		{
			foreach (ClassInstance g in SceneGlobals)
				g.ExecuteFunctions(this);
		}

		/// <summary>
		/// The visuals of the module (the top instance of the scene) that holds vis.
		/// </summary>
		public static List<IVisual> SelectModule(Scene scene, IVisual vis)
		{
			List<IVisual> visuals = new List<IVisual>();
			if (vis == null)
				return visuals;
			VarInstance top = vis as VarInstance;
			while (top != null && top.ParentContainer is VarInstance)
				top = (VarInstance)top.ParentContainer;
			if (top == null || (scene != null && top.ParentContainer != scene.item_class))
			{
				visuals.Add(vis);
				return visuals;
			}
			Tools.FindIVisuals(top, ref visuals);
			return visuals;
		}

		/// <summary>
		/// Names a visual across save and load: the guid of the scene's variable holding it and its place
		/// among the visuals of that variable (visuals inside instances share the guids of their class's variables).
		/// </summary>
		private static string VisualKey(IVisual vis)
		{
			VarInstance top = (VarInstance)vis;
			while (top.ParentContainer is VarInstance)
				top = (VarInstance)top.ParentContainer;
			List<IVisual> inside = new List<IVisual>();
			Tools.FindIVisuals(top, ref inside);
			return top.guid.ToString() + ":" + inside.IndexOf(vis);
		}

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("Scene");
			writer.WriteAttributeString("work_level", work_level.ToString(DB.nfi));
			writer.WriteAttributeString("show_auxiliary", show_auxiliary.visible.ToString());
			writer.WriteAttributeString("clipping_plane_enabled", clipping_plane_enabled.ToString());
			ToolsIO.WriteVector3(writer, "clipping_normal", clipping_plane.Normal);
			writer.WriteAttributeString("clipping_d", clipping_plane.D.ToString(DB.nfi));

			writer.WriteStartElement("Groups");
			for (int i = 0; i < Groups.Count; i++)
			{
				ItemGroup g = Groups[i];
				writer.WriteStartElement("Group");
				writer.WriteAttributeString("Name", g.Name);
				writer.WriteAttributeString("ParentGroup", g.ParentGroup == null ? "-1" : Groups.IndexOf(g.ParentGroup).ToString());
				foreach (IVisual v in g.GetMembers())
				{
					writer.WriteStartElement("Member");
					writer.WriteAttributeString("key", VisualKey(v));
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("ViewpointFolders");
			folder_viewpoints.Save(writer);
			writer.WriteEndElement();
			writer.WriteStartElement("Viewpoints");
			ItemViewPoint.SaveAll(writer, folder_viewpoints);
			writer.WriteEndElement();

			writer.WriteStartElement("SceneOptions");
			foreach (ISceneOption option in Options)
			{
				writer.WriteStartElement(option.Title.Replace(" ", "_"));
				option.Save(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads what Save wrote, from the class node (after the class's variables are loaded).
		/// </summary>
		public void Load(XmlNode class_node)
		{
			XmlNode node = class_node.SelectSingleNode("Scene");
			if (node == null)
				return;
			work_level = ToolsIO.GetFloatValue(node, "work_level");
			show_auxiliary.visible = node.Attributes["show_auxiliary"] == null || ToolsIO.GetBoolValue(node, "show_auxiliary");
			clipping_plane_enabled = ToolsIO.GetBoolValue(node, "clipping_plane_enabled");
			if (node.Attributes["clipping_normal"] != null)
				clipping_plane = new Plane(ToolsIO.GetVector3(node, "clipping_normal"), ToolsIO.GetFloatValue(node, "clipping_d"));

			Dictionary<string, IVisual> visuals = new Dictionary<string, IVisual>();
			List<IVisual> all = new List<IVisual>();
			Tools.FindIVisuals(item_class.Variables, ref all);
			foreach (IVisual v in all)
				visuals[VisualKey(v)] = v;

			Groups.Clear();
			List<KeyValuePair<ItemGroup, int>> parents = new List<KeyValuePair<ItemGroup, int>>();
			foreach (XmlNode gn in node.SelectNodes("Groups/Group"))
			{
				ItemGroup g = new ItemGroup(this);
				g.Name = ToolsIO.GetStringValue(gn, "Name");
				List<IVisual> members = new List<IVisual>();
				foreach (XmlNode mn in gn.SelectNodes("Member"))
				{
					IVisual v;
					if (visuals.TryGetValue(mn.Attributes["key"].Value, out v))
						members.Add(v);
				}
				g.AddIVisuals(members);
				Groups.Add(g);
				parents.Add(new KeyValuePair<ItemGroup, int>(g, ToolsIO.GetIntValue(gn, "ParentGroup")));
			}
			foreach (KeyValuePair<ItemGroup, int> p in parents)
				if (p.Value >= 0 && p.Value < Groups.Count)
					p.Key.ParentGroup = Groups[p.Value];

			foreach (XmlNode fn in node.SelectNodes("ViewpointFolders/Folder"))
				new ItemFolder(null, false).Load(fn, ref folder_viewpoints);
			foreach (XmlNode vn in node.SelectNodes("Viewpoints/Viewpoint"))
				new ItemViewPoint(folder_viewpoints, "").Load(vn, this);

			foreach (ISceneOption option in Options)
			{
				XmlNode on = node.SelectSingleNode("SceneOptions/" + option.Title.Replace(" ", "_"));
				if (on != null)
					option.Load(on);
			}
		}
	}
}
