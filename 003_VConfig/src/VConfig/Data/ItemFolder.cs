using System;
using System.Collections;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// A folder of the model's tree: holds items of one type (elements, materials, dataviews, viewpoints)
	/// and sub folders; organizer folders hold class initializers.
	/// </summary>
	public class ItemFolder : IFolder
	{
		public Guid guid = Guid.NewGuid();
		public Type store_type;
		private string _Name = "Folder";
		private ItemFolder _ParentFolder;
		private ArrayList _Children = new ArrayList();

		public ItemFolder(Type store_type, bool is_root)
		{
			this.store_type = store_type;
			if (is_root)
				_Name = "Root";
		}

		public string Name
		{
			get { return _Name; }
			set { _Name = value; }
		}

		public ArrayList Children
		{
			get { return _Children; }
		}

		public ItemFolder ParentFolder
		{
			get { return _ParentFolder; }
			set
			{
				if (value == null && _ParentFolder != null)
					_ParentFolder.Children.Remove(this);
				if (value != null)
				{
					value.MakeChild(this);
					store_type = value.store_type;
				}
				_ParentFolder = value;
			}
		}

		/// <summary>
		/// Moves an item into this folder (out of the folder it was in).
		/// </summary>
		public void MakeChild(object child)
		{
			IFolder f = child as IFolder;
			if (f != null && f.ParentFolder != null && f.ParentFolder != this)
				f.ParentFolder.Children.Remove(child);
			if (!_Children.Contains(child))
				_Children.Add(child);
		}

		public ItemFolder CreateChild(string name)
		{
			ItemFolder folder = new ItemFolder(store_type, false);
			folder.Name = name;
			folder.ParentFolder = this;
			return folder;
		}

		public void Dispose()
		{
			ArrayList children = new ArrayList(_Children);
			foreach (object child in children)
				if (child is IFolder)
					((IFolder)child).Dispose();
			ParentFolder = null;
		}

		/// <summary>
		/// Writes this folder and its sub folders, each as a Folder node naming its parent (none for the root).
		/// </summary>
		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("Folder");
			writer.WriteAttributeString("Name", Name);
			writer.WriteAttributeString("guid", guid.ToString());
			writer.WriteAttributeString("ParentFolder", _ParentFolder == null ? "" : _ParentFolder.guid.ToString());
			writer.WriteEndElement();
			foreach (object child in _Children)
				if (child is ItemFolder)
					((ItemFolder)child).Save(writer);
		}

		/// <summary>
		/// Reads a Folder node written by Save: a node without parent is the root and takes the place of root,
		/// any other hangs under its parent in the tree of root.
		/// </summary>
		public void Load(XmlNode node, ref ItemFolder root)
		{
			Name = node.Attributes["Name"].Value;
			guid = new Guid(node.Attributes["guid"].Value);
			string parent_id = node.Attributes["ParentFolder"].Value;
			if (parent_id == "")
			{
				store_type = root.store_type;
				foreach (object child in new ArrayList(root.Children))
				{
					if (child is IFolder)
						((IFolder)child).ParentFolder = this;
					else
						MakeChild(child);
				}
				root = this;
				return;
			}
			ItemFolder parent = Tools.FindFolder(root, new Guid(parent_id));
			ParentFolder = parent == null ? root : parent;
		}

		/// <summary>
		/// Writes an organizer tree: folders with the class initializers they hold.
		/// </summary>
		public static void SaveFolderClasses(XmlWriter writer, ItemFolder folder)
		{
			foreach (object child in folder.Children)
			{
				writer.WriteStartElement("FolderClass");
				if (child is ItemFolder)
				{
					ItemFolder sub = (ItemFolder)child;
					writer.WriteAttributeString("Type", "Folder");
					writer.WriteAttributeString("Name", sub.Name);
					writer.WriteAttributeString("guid", sub.guid.ToString());
					SaveFolderClasses(writer, sub);
				}
				else if (child is ItemClassInitializer)
				{
					ItemClassInitializer ici = (ItemClassInitializer)child;
					writer.WriteAttributeString("Type", "Class");
					writer.WriteAttributeString("ClassName", ici.ICP == null ? "" : ici.ICP.Name);
					writer.WriteAttributeString("Name", ici.Name);
					writer.WriteAttributeString("Initializer", ici.Initializer);
				}
				writer.WriteEndElement();
			}
		}

		public static void LoadFolderClasses(XmlNode node, Model model, ref ItemFolder folder)
		{
			if (ToolsIO.GetStringValue(node, "Type") == "Folder")
			{
				ItemFolder sub = new ItemFolder(null, false);
				sub.Name = ToolsIO.GetStringValue(node, "Name");
				string id = ToolsIO.GetStringValue(node, "guid");
				if (id != "")
					sub.guid = new Guid(id);
				sub.ParentFolder = folder;
				foreach (XmlNode child in node.SelectNodes("FolderClass"))
					LoadFolderClasses(child, model, ref sub);
			}
			else
			{
				ItemClassProxy icp = model.GetClassProxy(ToolsIO.GetStringValue(node, "ClassName"));
				if (icp == null)
					return;
				folder.Children.Add(new ItemClassInitializer(icp, ToolsIO.GetStringValue(node, "Initializer"), ToolsIO.GetStringValue(node, "Name")));
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
