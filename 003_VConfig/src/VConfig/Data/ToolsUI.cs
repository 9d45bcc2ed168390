/*
 * Static helpers for the editor's Windows Forms views. They fill tree views, list views and menus
 * with variables, class proxies and scene files. Each node or item stores the object it shows in
 * Tag, and the search helpers find nodes by comparing Tag references. Classes are grouped into
 * folder nodes, and the scene tree is read from disk with a cap on how many entries it visits. A
 * static registry keeps one root node per class type for GetClassRootProxies.
 */
using System;
using System.Windows.Forms;

namespace VConfig.Data
{
	public class ToolsUI {
		/// <summary>
		/// Registered root nodes; AddClassRootNode replaces any earlier node of the same class
		/// type, and GetClassRootProxies reads from here.
		/// </summary>
		private static System.Collections.Generic.List<TreeNode> _ClassRootNodes = new System.Collections.Generic.List<TreeNode>();

		/// <summary>
		/// Returns the node created directly under tnc; the list is empty when the variable is
		/// hidden.
		/// </summary>
		public static System.Collections.Generic.List<TreeNode> AddVariableToTreeView(VarInstance var_instance, TreeNodeCollection tnc) {
			return AddVariableToTreeView(var_instance, tnc, 0);
		}
		/// <summary>
		/// Each type gets an even icon id and its clones get the next odd one; for example, a
		/// cloned VarInstanceFloat gets 3. Checks run in order and "is" also matches subclasses, so
		/// the first matching branch wins. InstanceBase and InstanceNode match only their exact
		/// type, and an unlisted type falls back to 0, the same id as boolean.
		/// </summary>
		static int GetVarIconID(VarInstance v) {
			int icon_id = 0;
			if (v is VarInstanceBoolean) icon_id = 0;
			else if (v is VarInstanceFloat) icon_id = 2;
			else if (v is VarInstanceInt) icon_id = 4;
			else if (v is ObjectList) icon_id = 6;
			else if (v is VarInstanceString) icon_id = 8;
			else if (v.GetType() == typeof(VConfig.Graphics3D.InstanceBase)) icon_id = 10;
			else if (v.GetType() == typeof(VConfig.Graphics3D.InstanceNode)) icon_id = 12;
			else if (v is VarInstanceMaterial) icon_id = 16;
			else if (v is Transform) icon_id = 18;
			else if (v is ChildList) icon_id = 20;
			else if (v is ElementInstance) icon_id = 22;
			else if (v is ClassInstance) icon_id = 24;
			if (v.is_clone) icon_id++;
			return icon_id;
		}

		static System.Collections.Generic.List<TreeNode> AddVariableToTreeView(VarInstance v, TreeNodeCollection tnc, int depth) {
			System.Collections.Generic.List<TreeNode> tns = new System.Collections.Generic.List<TreeNode>();
			int icon_id = GetVarIconID(v);
			// A hidden variable adds no node, and none of its child variables are added either.
			if (!v.hide_in_treeview)  {
				TreeNode tn = new TreeNode(v.Name, icon_id, icon_id);
				tn.Tag = v;
				tnc.Add(tn);
				tns.Add(tn);
				// Child nodes go under tn but are not added to tns, so the returned list holds
				// only the node at this level.
				AddVariablesToTreeView(v.Variables, tn.Nodes, depth+1);
			}
			return tns;
		}

		public static System.Collections.Generic.List<TreeNode> AddVariablesToTreeView(System.Collections.Generic.List<VarInstance> variables, TreeNodeCollection tnc) {
            return AddVariablesToTreeView(variables, tnc, 0);
		}
        static System.Collections.Generic.List<TreeNode> AddVariablesToTreeView(System.Collections.Generic.List<VarInstance> variables, TreeNodeCollection tnc, int depth)
        {
			System.Collections.Generic.List<TreeNode> tns = new System.Collections.Generic.List<TreeNode>();
            // A null variable list adds nothing and returns an empty list.
            if (variables == null) return tns;
			foreach(VarInstance v in variables) {
                tns.AddRange(AddVariableToTreeView(v,tnc, depth+1));
			}
			return tns;
		}

		public static ListViewItem AddVariableToListView(VarInstance var_instance, ListView listview) {
			int icon_id = GetVarIconID(var_instance);
			ListViewItem lvi = new ListViewItem	(var_instance.Name, icon_id);
			lvi.Tag = var_instance;
			listview.Items.Add(lvi);
			return lvi;
		}
		public static System.Collections.Generic.List<ListViewItem> AddVariablesToListView(System.Collections.Generic.List<VarInstance> variables, ListView listview) {
		    // Clears the list view first, so its items are replaced rather than added to.
		    listview.Items.Clear();
			System.Collections.Generic.List<ListViewItem> ret =new System.Collections.Generic.List<ListViewItem>();
			foreach(VarInstance v in variables) {
				ret.Add(AddVariableToListView(v, listview));
			}
			return ret;
		}
		/// <summary>
		/// Walks the whole tree and renames every node whose Tag is the same reference, not only
		/// the first one.
		/// </summary>
		public static void SetTreeNodeText(TreeNodeCollection nodes, object tag, string text) {
			foreach(TreeNode n in nodes) {
				if (n.Tag == tag) n.Text = text;
				SetTreeNodeText(n.Nodes, tag, text);
			}
		}
		/// <summary>
		/// Depth-first search that compares text exactly, case included, and returns the first
		/// match in pre-order, or null.
		/// </summary>
		public static TreeNode FindNodeByText(TreeNodeCollection tnc, string txt) {
			TreeNode found = null;
			foreach(TreeNode n in tnc) {
				if (n.Text == txt) {
					found = n;
				} else {
					found = FindNodeByText(n.Nodes, txt);
				}
				if (found != null)
					break;
			}
			return found;
		}
		/// <summary>
		/// Checks this node and then its descendants, but not its siblings.
		/// </summary>
		public static TreeNode FindNode(TreeNode n, object tag) {
			if (n.Tag == tag) return n;
			return FindNode(n.Nodes, tag);
		}
		/// <summary>
		/// Pre-order search by Tag reference; returns the first match found at any depth, or null.
		/// </summary>
		public static TreeNode FindNode(TreeNodeCollection nodes, object tag) {		
			foreach(TreeNode n in nodes) {
				if (n.Tag == tag) return n;
				TreeNode node = FindNode(n.Nodes, tag);
				if (node != null)
					return node;
			}
			return null;
		}
		/// <summary>
		/// Collects every node at any depth whose Tag is the same reference, in pre-order.
		/// </summary>
		public static System.Collections.ArrayList FindAllNodes(TreeNodeCollection nodes, object tag) {
			System.Collections.ArrayList ret = new System.Collections.ArrayList();
			foreach(TreeNode n in nodes) {
				if (n.Tag == tag) ret.Add(n);
				ret.AddRange(FindAllNodes(n.Nodes, tag));
			}
			return ret;
		}

		public static TreeNode AddObjectToTree(TreeNodeCollection tnc, string name, int image_index, object tag) {
			return AddObjectToTree(tnc, name, image_index, tag, true);
		}

		/// <summary>
		/// Image 18 is the folder icon. When sorting, a new folder goes right after the last
		/// existing folder among its siblings, so folders stay ahead of the other nodes. For
		/// example, with [dirA, file] the index is 0 and the new folder goes to position 1; with no
		/// folders it goes to position 0. Any other node is appended.
		/// </summary>
		public static TreeNode AddObjectToTree(TreeNodeCollection tnc, string name, int image_index, object tag, bool sort) {
			TreeNode tn = new TreeNode(name, image_index, image_index);
			tn.Tag = tag;
			if (sort && image_index==18 && tnc.Count>0) { //If dir
				int index = -1;
				foreach(TreeNode node in tnc) {
					if (node.ImageIndex == 18)
						index = node.Index;
				}
				tnc.Insert(index+1, tn);
			}
			else
				tnc.Add(tn);
			return tn;
		}
		public static ListViewItem AddObjectToListView(ListView lv, string name, int image_index, object Tag) {
			ListViewItem lvi = new ListViewItem(name, image_index);
			lvi.Tag = Tag;
			lv.Items.Add(lvi);
			return lvi;
		}
		public static ListViewItem AddObjectToListView(ListView lv, string name, string name2, int image_index, object in_Tag) {
			ListViewItem lvi = new ListViewItem(name, image_index);
			lvi.SubItems.Add(name2);
			lvi.Tag = in_Tag;
			lv.Items.Add(lvi);
			return lvi;
		}
		/// <summary>
		/// names is a path of menu texts. Each name but the last picks a submenu, and the last
		/// names the item after which menu_item is placed.
		/// </summary>
		public static void InsertMenuItem(Menu menu, string[] names, MenuItem menu_item) {
			InsertMenuItem(menu, names, 0, menu_item);
		}
		static void InsertMenuItem(Menu menu, string[] names, int name_index, MenuItem menu_item) {
			MenuItem menu_name = ToolsUI.FindMenuItem(menu, names[name_index]);
			// On the last name, menu_item goes right after the matching item. An empty last name
			// (index -1) puts it first. Because MenuItems.Add only appends, the items after that
			// point are removed and added back after menu_item.
			if (name_index == names.Length - 1 && (menu_name != null || names[name_index] == "")) {
				Menu m = menu;
				int menu_name_index = menu_name != null ? m.MenuItems.IndexOf( menu_name ) : -1;
				System.Collections.ArrayList temp_menuItems = new System.Collections.ArrayList();
				for (int i = menu_name_index+1; i < m.MenuItems.Count; i++) {
					temp_menuItems.Add(m.MenuItems[i]);
				}
				foreach(MenuItem mi in temp_menuItems)
					m.MenuItems.Remove(mi);
				m.MenuItems.Add(menu_item);
				foreach(MenuItem mi in temp_menuItems)
					m.MenuItems.Add(mi);
				return;
			}
			// If a name along the path is not found, menu_item is appended at the end of the menu
			// reached so far.
			if (menu_name == null) {
				menu.MenuItems.Add(menu_item);
				return;
			}
			InsertMenuItem(menu_name, names, name_index+1, menu_item);
		}
		/// <summary>
		/// Looks only at direct children and compares text exactly.
		/// </summary>
		static MenuItem FindMenuItem(Menu menu, string name) {
			foreach(MenuItem mi in menu.MenuItems) {
				if (mi.Text == name) return mi;
			}
			return null;
		}
		/// <summary>
		/// Sets the node's Tag, then removes the first registered node of the same class: a
		/// proxy-tagged node matches through IsClassOfType, and any other node matches by the exact
		/// type of its Tag. The new node is then added, so each class keeps one entry.
		/// </summary>
		public static void AddClassRootNode(TreeNode root_node, ItemClassProxy root_class_proxy) {
			root_node.Tag = root_class_proxy;
			Type root_class_type = root_class_proxy.GetClass().GetType();
			TreeNode node_to_overwrite = null;
			foreach (TreeNode _ClassRootNode in _ClassRootNodes) {
				if (_ClassRootNode.Tag is ItemClassProxy) {
					if (!(_ClassRootNode.Tag as ItemClassProxy).IsClassOfType(root_class_type)) continue;
					node_to_overwrite = _ClassRootNode;
					break;
				}
				else if ((_ClassRootNode.Tag).GetType() == root_class_type) {
					node_to_overwrite = _ClassRootNode;
					break;
				}
			}
			if (node_to_overwrite != null) {
				_ClassRootNodes.Remove(node_to_overwrite);
			}
			_ClassRootNodes.Add(root_node);
		}
		
		/// <summary>
		/// Only system-class proxies are included, keyed by node text; when two nodes share a text,
		/// the first one registered is kept.
		/// </summary>
		public static System.Collections.Generic.Dictionary<string, ItemClassProxy> GetClassRootProxies() {		
			System.Collections.Generic.Dictionary<string, ItemClassProxy> _class_root_proxies = new System.Collections.Generic.Dictionary<string, ItemClassProxy>();
			foreach (TreeNode _ClassRootNode in _ClassRootNodes) {
				ItemClassProxy p = _ClassRootNode.Tag as ItemClassProxy;
				if (p != null && p.IsSystemClass() && !_class_root_proxies.ContainsKey(_ClassRootNode.Text))
					_class_root_proxies.Add(_ClassRootNode.Text, _ClassRootNode.Tag as ItemClassProxy);
			}
			return _class_root_proxies;
		}
	

		/// <summary>
		/// Populates the list with the loaded classes
		/// </summary>  
		public static void FillAllClasses(TreeNodeCollection tnc, Model model, ClassNameType ClassNamesToUse) {
            // FillClassesNew labels nodes with the raw name parts, so ClassNamesToUse has no
            // effect on this path.
            FillClassesNew(tnc, model, ClassNamesToUse);
		}
   	    public static void FillClasses(TreeNodeCollection Nodes, ItemClassProxy parent_class, ClassNameType ClassNamesToUse) {
			FillClasses(Nodes, parent_class, DB.model.GetClassProxies(), ClassNamesToUse);
		}

		/// <summary>
		/// Fills the tree with the classes.
		/// </summary>
		public static void FillClasses(TreeNodeCollection Nodes, ItemClassProxy parent_class_proxy, System.Collections.Generic.List<ItemClassProxy> proxies, ClassNameType ClassNamesToUse) {
			// Proxies whose ParentName equals the parent's Name become child nodes, and each child
			// is then filled the same way. The whole proxy list is scanned again at every level.
			foreach(ItemClassProxy p in proxies)
				if (p.ParentName == parent_class_proxy.Name) {
					int im = p.ImageID;		
					string class_name = "";
					ClassNameFromType(p, ClassNamesToUse, out class_name);
					TreeNode node = new TreeNode(class_name, im, im);
					node.Tag = p;
					Nodes.Add(node);
					FillClasses(node.Nodes, p, proxies, ClassNamesToUse);
				}
		}
		/// <summary>
		/// Parents are matched by reference here, and the node's Tag is the global's HolderProxy,
		/// not the global itself.
		/// </summary>
		public static void FillClasses(TreeNodeCollection Nodes, ItemGlobal parent, System.Collections.Generic.List<ItemGlobal> globals, ClassNameType ClassNamesToUse) {
			foreach(ItemGlobal g in globals)
				if (g.Parent == parent) {
					int im = g.ImageID;
					string class_name = "";
					ClassNameFromType(g, ClassNamesToUse, out class_name);
					TreeNode node = new TreeNode(class_name, im, im);
					node.Tag = g.HolderProxy;
					Nodes.Add(node);
					FillClasses(node.Nodes, g, globals, ClassNamesToUse);
				}
		}
        /// <summary>
        /// Builds a folder tree from proxy names split on "__". For example, "Car__Wheel__Front"
        /// makes folders Car, then Wheel, with a leaf named Front. System classes and scenes are
        /// skipped.
        /// </summary>
        public static void FillClassesNew(TreeNodeCollection nodes, Model model, ClassNameType ClassNamesToUse)
        {
            foreach (ItemClassProxy proxy in model.GetClassProxies())
            {
                if (proxy.IsSystemClass() || DB.scenemanager.IsScene(proxy))
                    continue;
                // RemoveEmptyEntries drops empty parts, so "A____B" gives just A and B.
                string[] names = proxy.Name.Split(new string[] { "__" }, StringSplitOptions.RemoveEmptyEntries);
                TreeNodeCollection tnc = nodes;
                for (int nameindex = 0; nameindex < names.Length - 1; nameindex++)
                {
                    TreeNode tn = null;
                    // Folder names match without regard to case, so "car" and "Car" share one
                    // folder.
                    foreach (TreeNode n in tnc)
                        if (n.Text.ToLower() == names[nameindex].ToLower())
                        {
                            tn = n;
                            break;
                        }
                    if (tn == null)
                    {
                        tn = new TreeNode(names[nameindex], 18, 18); //image 18 is the "folder" icon
                        tn.Tag = new ClassDir();
                        tnc.Add(tn);
                    }
                    tnc = tn.Nodes;
                }
                TreeNode leaf = new TreeNode(names[names.Length - 1], proxy.ImageID, proxy.ImageID);
                leaf.Tag = proxy;
                tnc.Add(leaf);
            }
        }
        /// <summary>
        /// Gives the label for the chosen naming style; for example, Both with GUIName "Wheel" and
        /// Name "W1" gives "Wheel(W1)". Any other enum value throws.
        /// </summary>
        public static void ClassNameFromType(ItemClassProxy icp, ClassNameType in_type, out string class_name) {
			switch(in_type) {
				case ClassNameType.ClassName : {
					class_name = icp.Name;
					break;
				}
				case ClassNameType.GuiName : {
					class_name = icp.GUIName;
					break;
				}
				case ClassNameType.Both : {
					class_name = icp.GUIName +"("+icp.Name+")";
					break;
				}
				default: throw new Exception();
			}
		}
		public static void ClassNameFromType(ItemClass ic, ClassNameType in_type, out string class_name) {
			switch(in_type) {
				case ClassNameType.ClassName : {
					class_name = ic.Name;
					break;
				}
				case ClassNameType.GuiName : {
					class_name = ic.GUIName;
					break;
				}
				case ClassNameType.Both : {
					class_name = ic.GUIName +"("+ic.Name+")";
					break;
				}
				default: throw new Exception();
			}
		}

		/// <summary>
		/// Root proxies have an empty ParentName. They get icon 1 and are labelled by Name whatever
		/// ClassNamesToUse says, while their descendants use ClassNamesToUse.
		/// </summary>
		public static void AddClassAndChildren(TreeNodeCollection Nodes, System.Collections.Generic.List<ItemClassProxy> proxies, ClassNameType ClassNamesToUse) {
			foreach(ItemClassProxy p in proxies) {
				if (p.ParentName == "") {
					TreeNode todo_node = ToolsUI.AddObjectToTree(Nodes, p.Name, 1, p);
					FillClasses(todo_node.Nodes, p, proxies, ClassNamesToUse);
				}
			}
		}

		public static void FillTreeViewScenes(TreeNodeCollection tnc, string dir, string defaultname="")
		{
            // A directory that does not exist adds nothing; otherwise at most about 5000 entries
            // are visited.
            if (System.IO.Directory.Exists(dir)) FillTreeViewScenes(tnc, dir, 5000, defaultname);
		}
		/// <summary>
		/// Adds subfolders first and then .dcs files, and returns how many entries it used. Each
		/// subfolder costs 1 plus whatever it used. For example, a budget of 5000 and a subfolder
		/// holding 3 files leaves 5000 - (1 + 3) = 4996. Once the budget runs out it returns the
		/// full starting budget, so every caller stops too.
		/// </summary>
		private static int FillTreeViewScenes(TreeNodeCollection tnc, string dir, int  maxentries, string defaultname="")
		{
			int max = maxentries;
            try
            {
                foreach (string subdir in System.IO.Directory.GetDirectories(dir))
                {
                    // The folder name is the text after the last backslash.
                    int index = subdir.LastIndexOf('\\');
                    string name = index > 0 ? subdir.Substring(index + 1) : subdir;
                    // Sorting is turned off, so folders appear in the order GetDirectories returns
                    // them.
                    TreeNode tn = AddObjectToTree(tnc, name, 18, new SceneDir(), false);
                    maxentries -= 1 + FillTreeViewScenes(tn.Nodes, subdir, maxentries);
                    if (maxentries <= 0) return max;
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                //Do nothing. This exception will be thrown when a subdir does not allow this program the rights to access it.
            }
            try
            {
                foreach (string file in System.IO.Directory.GetFiles(dir))
                {
                    string extension = System.IO.Path.GetExtension(file);
                    // The extension is compared in lower case without its dot, so ".DCS" counts as
                    // a scene file.
                    if (extension != "") extension = extension.Substring(1).ToLower();

                    if (extension == "dcs")
                    {
                        TreeNode tnFile;
                        tnFile = AddObjectToTree(tnc, System.IO.Path.GetFileNameWithoutExtension(file), 0, new SceneFile(file), false);
                        // The scene whose name equals defaultname is shown in blue.
                        if (defaultname != "" && tnFile.Text == defaultname) tnFile.ForeColor = System.Drawing.Color.Blue;
                    }
                    // Every file counts against the budget, not just .dcs files.
                    if (maxentries-- < 0) return max;
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                //Do nothing. This exception will be thrown when a subdir does not allow this program the rights to access it.
            }
			// The number of entries used, which the calling level subtracts from its own budget.
			return max -maxentries;
		}

	}
}
