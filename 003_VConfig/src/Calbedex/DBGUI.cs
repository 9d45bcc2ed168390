/*
 * Holds the editor GUI's shared static state: 3D controls, a local clipboard, the main form,
 * registered scene views with add and remove events, root nodes and scene-view render plugins.
 * ReInit, reached through Clear and New, clears the default scene node, raises Clearing, resets
 * the importers and re-initializes every render plugin with DB.model. It also fills WinForms trees
 * from the model's folders and globals, picking display text and image index by item type. Move
 * relocates the clipboard node into another folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VConfig.Data;
using VConfigData.Gui;
using VConfig.Graphics3D;
using System.Windows.Forms;
using System.Windows.Forms.Design;


namespace Calbedex
{
	public class DBGUI
	{
		// Global Controls
		public static uctControl3D control2d = new uctControl3D();
		public static uctControl3D control3d = new uctControl3D();
		public static Control devicecontrol = new Control();

		// Local clipboard for copy/move cut/paste
		public static System.Object clipboard = null;

		public static IMainForm frmmain = null;

		public static bool highlight_selection = true;

		// View only mode - disable editing and moving
		public static bool viewing_only = false;

		/// <summary>
		/// Raised by ReInit with a null sender, after DefaultSceneNode is cleared and before
		/// importers and render plugins are reset.
		/// </summary>
		public static event EventHandler Clearing;

		private static List<ISceneRenderer> _SceneViewPlugins = new List<ISceneRenderer>();

		/// <summary>
		/// Returns the live list, so changes by callers affect every later reader.
		/// </summary>
		public static List<ISceneRenderer> GetSceneViewPlugins
		{
			get { return _SceneViewPlugins; }
		}

		public static RootNode DefaultSceneNode { get { return _DefaultSceneNode; } set { _DefaultSceneNode = value; }}

		/// <summary>
		/// Only ever grows here; GetRootNodes hands out this list itself.
		/// </summary>
		private static List<RootNode> RootNodes = new List<RootNode>();

		private static RootNode _DefaultSceneNode = null;

		public static void AddRootNode(RootNode node)
		{
			RootNodes.Add(node);
		}

		public static List<RootNode> GetRootNodes()
		{
			return RootNodes;
		}

		public static void AddSceneViewPlugin(ISceneRenderer plugin)
		{
			_SceneViewPlugins.Add(plugin);
		}

		/// <summary>
		/// Clear and New both just run ReInit.
		/// </summary>
		public static void Clear()
		{
			ReInit();
		}

		public static void ReInit()
		{
			DefaultSceneNode = null;

			if (Clearing != null)
				Clearing(null, new EventArgs());

			SceneImport.ResetImporters();

			// Every render plugin is re-initialized with whatever DB.model holds at this point.
			foreach (IRender render in DB.plugin_manager.plugin_renders)
				render.InitSystem(DB.model);
		}

		public static void New()
		{
			ReInit();
		}

		private static ArrayList _SceneViews = new ArrayList();

		public static event EventHandler SceneViewAdded;

		public static event EventHandler SceneViewRemoved;

		/// <summary>
		/// No duplicate check: adding a view twice lists it twice and raises SceneViewAdded twice.
		/// </summary>
		public static void AddSceneView(VConfig.Data.ISceneViewControl in_sceneview)
		{
			_SceneViews.Add(in_sceneview);
			if (SceneViewAdded != null)
				SceneViewAdded(in_sceneview, new EventArgs());
		}

		/// <summary>
		/// ArrayList.Remove drops only the first occurrence and does nothing if the view is absent,
		/// but SceneViewRemoved is raised either way.
		/// </summary>
		public static void RemoveSceneView(VConfig.Data.ISceneViewControl in_sceneview)
		{
			_SceneViews.Remove(in_sceneview);
			if (SceneViewRemoved != null)
				SceneViewRemoved(in_sceneview, new EventArgs());
		}

		public static VConfig.Data.ISceneViewControl[] GetSceneViews()
		{
			// Returns a new typed array, a snapshot unaffected by later adds and removes.
			return (VConfig.Data.ISceneViewControl[]) _SceneViews.ToArray(typeof(VConfig.Data.ISceneViewControl));
		}

		/// <summary>
		/// Only globals without a Parent get their own node, with image index 1 and their
		/// HolderProxy as tag; ToolsUI.FillClasses then fills each node's children from the full
		/// globals list.
		/// </summary>
		public static void AddGlobals(TreeNodeCollection Nodes, ClassNameType ClassNamesToUse)
		{
			List<ItemGlobal> globals = VConfig.Data.DB.model.GetGlobals();
			// Add all global objects
			foreach (ItemGlobal global in globals)
			{
				if (global.Parent == null)
				{
					string name = "";
					ToolsUI.ClassNameFromType(global, ClassNamesToUse, out name);
					TreeNode node = ToolsUI.AddObjectToTree(Nodes, name, 1, global.HolderProxy);
					ToolsUI.FillClasses(node.Nodes, global, globals, ClassNamesToUse);
				}
			}
		}

		/// <summary>
		/// Replaces the collection's contents with a single node for the folder (image 18) and
		/// fills the folder's children under it.
		/// </summary>
		public static void FillFolder(TreeNodeCollection tnc, ItemFolder folder, ClassNameType ClassNamesToUse)
		{
			tnc.Clear();
			tnc = ToolsUI.AddObjectToTree(tnc, folder.Name, 18, folder).Nodes;
			FillFolders(tnc, folder, ClassNamesToUse);
		}

		public static void FillFolders(TreeNodeCollection tnc, ItemFolder folder, ClassNameType ClassNamesToUse)
		{
			FillFolders(tnc, folder, true, ClassNamesToUse, false);
		}

		/// <summary>
		/// Clears first, so a null folder leaves an empty collection. Subfolders recurse under
		/// their own node; class initializers, elements, materials, data views and view points get
		/// one node each. Other child types, and initializers whose ICP is null, are left out.
		/// </summary>
		public static void FillFolders(TreeNodeCollection tnc, ItemFolder folder, bool sort, ClassNameType ClassNamesToUse, bool showinitializers)
		{
			tnc.Clear();
			if (folder == null)
				return;

			foreach (object child in folder.Children)
			{
				if (child is ItemFolder)
				{
					FillFolders(ToolsUI.AddObjectToTree(tnc, ((ItemFolder)child).Name, 18, child, sort).Nodes,
						(ItemFolder)child, sort, ClassNamesToUse, showinitializers);
				}
				else if (child is ItemClassInitializer)
				{
					ItemClassInitializer ici = child as ItemClassInitializer;
					if (ici.ICP != null)
					{
						string temp = ici.ICP.Name;
						// Remove the library prefix if it exists
						if (temp.Contains("__"))
							temp = temp.Substring(temp.LastIndexOf("__") + 2);
						string finalname = temp;
						// ClassName mode shows the stripped class name; Name mode shows the item's
						// Name, or ICP.GUIName when that is empty; Both appends the class, e.g.
						// "Red(Car)", and with showinitializers an initializer "x" gives "Red(Car)
						// [x]".
						if (ClassNamesToUse == ClassNameType.Name || ClassNamesToUse == ClassNameType.Both)
						{
							finalname = ici.Name == "" ? ici.ICP.GUIName : ici.Name;
							if (ClassNamesToUse == ClassNameType.Both)
								finalname += "(" + temp + ")";
						}
						// Add the name of the initializer
						if (showinitializers && ici.Initializer != "")
							finalname += " [" + ici.Initializer + "]";

						ToolsUI.AddObjectToTree(tnc, finalname, ici.ICP.ImageID, child, sort);
					}
				}
				else if (child is ItemElement)
				{
					ToolsUI.AddObjectToTree(tnc, ((ItemElement)child).Name, 2, child, sort);
				}
				else if (child is ItemMaterial)
				{
					ToolsUI.AddObjectToTree(tnc, ((ItemMaterial)child).Name, 9, child, sort);
				}
				else if (child is ItemDataView)
				{
					ToolsUI.AddObjectToTree(tnc, ((ItemDataView)child).Name, 15, child, sort);
				}
				else if (child is ItemViewPoint)
				{
					ToolsUI.AddObjectToTree(tnc, ((ItemViewPoint)child).NameWithHotKey, 20, child, sort);
				}
			}
		}

		/// <summary>
		/// Maps a node to the item type it holds. A folder gives its store_type; the element, data
		/// view and material root tags give those item types; any other MenuTypes value gives null;
		/// any other tag gives its runtime type. A null node or tag gives null.
		/// </summary>
		public static Type GetTreeNodeType(TreeNode tn)
		{
			if (tn == null || tn.Tag == null)
				return null;

			Type return_type = null;

			if (tn.Tag is ItemFolder)
				return_type = ((ItemFolder)tn.Tag).store_type;
			else if (tn.Tag is MenuTypes)
			{
				MenuTypes tag = (MenuTypes)tn.Tag;
				if (tag == MenuTypes.ElementRoot)
					return_type = typeof(ItemElement);
				else if (tag == MenuTypes.DataViewRoot)
					return_type = typeof(ItemDataView);
				else if (tag == MenuTypes.MaterialsRoot)
					return_type = typeof(ItemMaterial);
			}
			else
				return tn.Tag.GetType();

			return return_type;
		}

		/// <summary>
		/// Moves the TreeNode held in clipboard, whose Tag must implement IFolder, into the folder
		/// behind tn. The node is detached, the item's ParentFolder is reassigned, and tn's
		/// children are rebuilt sorted with ClassName naming. A tn that is neither a folder nor one
		/// of the three root tags sets ParentFolder to null and leaves tn with no children.
		/// </summary>
		public static void Move(TreeNode tn)
		{
			TreeNode tn_clipboard = (TreeNode)clipboard;
			tn_clipboard.Remove();

			ItemFolder new_folder = null;

			if (tn.Tag is MenuTypes)
			{
				MenuTypes tag = (MenuTypes)tn.Tag;
				if (tag == MenuTypes.ElementRoot)
					new_folder = DB.model.folder_elements;
				else if (tag == MenuTypes.DataViewRoot)
					new_folder = DB.model.folder_dataviews;
				else if (tag == MenuTypes.MaterialsRoot)
					new_folder = DB.model.folder_materials;
			}
			else if (tn.Tag is ItemFolder)
				new_folder = (ItemFolder)tn.Tag;

			((IFolder)tn_clipboard.Tag).ParentFolder = new_folder;
			FillFolders(tn.Nodes, new_folder, ClassNameType.ClassName);

			clipboard = null;
		}

		/// <summary>
		/// Picks an image index by type, testing folders first; ClassInstance and ItemClass use
		/// their class's ImageID, and unknown types give 0.
		/// </summary>
		public static int GetVisualID(object obj)
		{
			Type obj_type = obj.GetType();
			if (obj is ItemFolder)
				return 18;
			else if (obj is ClassInstance)
				return ((ClassInstance)obj).item_class.ImageID;
			else if (obj is ElementInstance)
				return 2;
			else if (obj is ItemClass)
				return ((ItemClass)obj).ImageID;
			return 0;
		}

		public static List<MenuItem> SceneContextMenuItems = new List<MenuItem>();

	}
}
