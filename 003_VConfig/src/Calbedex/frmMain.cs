using System;
using System.Drawing;
using System.Windows.Forms;
using SlimDX;
using VConfig.Data;

namespace Calbedex
{
	/// <summary>
	/// The editor's main window: the tree of the model beside the 3D view of the current scene, the File and Edit
	/// menus and the message line.
	/// </summary>
	public class frmMain : Form, IMainForm, IMessageForm
	{
		public TreeView tree = new TreeView();
		public Label message = new Label();
		public SceneView3D view;
		const string ModelFilter = "CalbedexConfig model (*.dcm)|*.dcm|All files (*.*)|*.*";

		public void Initialize()
		{
			Text = DB.version;
			Size = new Size(1024, 700);
			SplitContainer split = new SplitContainer();
			split.Dock = DockStyle.Fill;
			Load += delegate { split.SplitterDistance = 260; };
			tree.Dock = DockStyle.Fill;
			tree.HideSelection = false;
			tree.ItemDrag += delegate(object s, ItemDragEventArgs e) { tree.DoDragDrop(e.Item, DragDropEffects.Copy); };
			tree.AfterSelect += tree_AfterSelect;
			tree.NodeMouseDoubleClick += delegate(object s, TreeNodeMouseClickEventArgs e) { if (e.Node.Tag is Scene) DB.scenemanager.SetCurrentScene((Scene)e.Node.Tag); };
			split.Panel1.Controls.Add(tree);
			DBGUI.control3d.Dock = DockStyle.Fill;
			split.Panel2.Controls.Add(DBGUI.control3d);
			message.Dock = DockStyle.Bottom;
			message.Height = 20;
			Controls.Add(split);
			Controls.Add(message);

			view = new SceneView3D(DBGUI.control3d);
			DBGUI.control3d.SetCallBackControl(view);
			DB.CurrentSceneRender = view;
			DB.Current3dListener = view;
			CreateMenu();

			DB.NewModel += delegate { DBGUI.New(); };
			DB.ModelReady += delegate { FillTree(); UpdateHeaderText(); DBGUI.control3d.RenderScript = DB.model.GetDefaultRenderScript(); };
			DB.ModelSaved += delegate { UpdateHeaderText(); };
			DB.scenemanager.SceneChanged += SceneChanged;
		}

		#region Menu

		MenuItem Item(Menu parent, string text, EventHandler click)
		{
			MenuItem mi = new MenuItem(text, click);
			parent.MenuItems.Add(mi);
			return mi;
		}

		void CreateMenu()
		{
			DB.main_menu = new MainMenu();
			MenuItem file = Item(DB.main_menu, "&File", null);
			Item(file, "&New...", delegate { string f = ChooseFile(new SaveFileDialog { Filter = ModelFilter }); if (f != null) LoadSave.NewModel(f); });
			Item(file, "&Open...", delegate { string f = ChooseFile(new OpenFileDialog { Filter = ModelFilter }); if (f != null) LoadSave.Load(f); });
			Item(file, "&Save", delegate { LoadSave.Save(); DB.OnModelSaved(DB.model); });
			Item(file, "Save &As...", delegate { string f = ChooseFile(new SaveFileDialog { Filter = ModelFilter }); if (f != null) { LoadSave.Save(f); DB.OnModelSaved(DB.model); } });
			Item(file, "-", null);
			Item(file, "New Scene", delegate { DB.scenemanager.NewScene(false); });
			Item(file, "Open Scene...", delegate { DB.scenemanager.OpenScene(); });
			Item(file, "Save Scene", delegate { DB.scenemanager.SaveCurrent(); });
			Item(file, "Save Scene As...", delegate { DB.scenemanager.SaveCurrentAs(); });
			Item(file, "Save Scene Pack...", delegate { string f = ChooseFile(new SaveFileDialog { Filter = "CalbedexConfig packed scenefile (*.dcz)|*.dcz" }); if (f != null) DB.scenemanager.SaveCurrentPack(f); });
			Item(file, "Add Scene...", delegate { DB.scenemanager.AddScene(view.hit_point, false); });
			Item(file, "Import...", delegate { VConfigData.Gui.SceneImport.ImportFile(view.hit_point); SceneEdited(); });

			MenuItem edit = Item(DB.main_menu, "&Edit", null);
			Item(edit, "&Undo", delegate { if (UndoRedo.CanUndo()) UndoRedo.Undo(); SceneEdited(); });
			Item(edit, "&Redo", delegate { if (UndoRedo.CanRedo()) UndoRedo.Redo(); SceneEdited(); });
			Item(edit, "-", null);
			Item(edit, "&Copy", delegate { Tools.InitCopySelection(DB.CurrentScene.selection); });
			Item(edit, "&Paste", delegate { if (!Tools.ClipboardEmpty) Tools.Paste(DB.CurrentScene.selection, DB.CurrentScene, view, view.hit_point); SceneEdited(); });
			Item(edit, "&Delete", delegate { CommandTools.DeleteSelection(DB.CurrentScene); SceneEdited(); });
			Item(edit, "-", null);
			Item(edit, "&Group", delegate { if (CommandTools.CanGroupSelection(DB.CurrentScene)) CommandTools.GroupSelection(DB.CurrentScene); SceneEdited(); });
			Item(edit, "U&ngroup", delegate { if (CommandTools.CanUnGroupSelection(DB.CurrentScene)) CommandTools.UnGroupSelection(DB.CurrentScene); SceneEdited(); });
			Item(edit, "&Split Module", delegate { if (SplitCommand.CanSplitSelection(DB.CurrentScene)) UndoRedo.AddAndExecuteCommand(new SplitCommand(DB.CurrentScene)); SceneEdited(); });

			foreach (PluginRender render in DB.plugin_manager.plugin_renders)
				render.AddToV3Interface(DB.main_menu);
			Menu = DB.main_menu;
		}

		/// <summary>
		/// The file chosen in the dialog, or null.
		/// </summary>
		protected virtual string ChooseFile(FileDialog dialog)
		{
			return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
		}

		/// <summary>
		/// The commands mark the scene's structure changed themselves; what the selection waits to tell is told now.
		/// </summary>
		void SceneEdited()
		{
			DB.CurrentScene.selection.LazyCallWaitingEvents();
		}

		#endregion

		#region Tree

		TreeNode RootTreeNode(string text, object tag)
		{
			return ToolsUI.AddObjectToTree(tree.Nodes, text, 18, tag, false);
		}

		/// <summary>
		/// Fills the tree with the model: classes, elements, materials, data views, scenes, view points and the
		/// plug-ins' root nodes.
		/// </summary>
		public void FillTree()
		{
			tree.BeginUpdate();
			tree.Nodes.Clear();
			ToolsUI.FillAllClasses(RootTreeNode("Classes", MenuTypes.ClassRoot).Nodes, DB.model, ClassNameType.ClassName);
			DBGUI.FillFolders(RootTreeNode("Elements", MenuTypes.ElementRoot).Nodes, DB.model.folder_elements, ClassNameType.ClassName);
			DBGUI.FillFolders(RootTreeNode("Materials", MenuTypes.MaterialsRoot).Nodes, DB.model.folder_materials, ClassNameType.ClassName);
			DBGUI.FillFolders(RootTreeNode("Data Views", MenuTypes.DataViewRoot).Nodes, DB.model.folder_dataviews, ClassNameType.ClassName);
			RootTreeNode("Scenes", MenuTypes.ScenesRoot);
			RootTreeNode("View Points", null);
			foreach (RootNode rn in DBGUI.GetRootNodes())
				AddRootNode(tree.Nodes, rn);
			FillScenes();
			foreach (TreeNode tn in tree.Nodes)
				tn.Expand();
			tree.EndUpdate();
		}

		void AddRootNode(TreeNodeCollection tnc, RootNode rn)
		{
			TreeNode tn = ToolsUI.AddObjectToTree(tnc, rn.Text, rn.ImageIndex, rn, false);
			tn.ContextMenu = rn.Right_Click_Menu;
			foreach (RootNode child in rn.GetChildren())
				AddRootNode(tn.Nodes, child);
		}

		/// <summary>
		/// The scenes with the instances of the current one, and the current scene's view points.
		/// </summary>
		void FillScenes()
		{
			if (tree.Nodes.Count < 6)
				return;
			TreeNode scenes = tree.Nodes[4];
			scenes.Nodes.Clear();
			foreach (ItemClass ic in DB.scenemanager.GetClassScenes())
			{
				TreeNode tn = ToolsUI.AddObjectToTree(scenes.Nodes, ic.Name, 0, ic.scene, false);
				if (ic.scene == DB.CurrentScene)
				{
					tn.NodeFont = new Font(tree.Font, FontStyle.Bold);
					ToolsUI.AddVariablesToTreeView(ic.scene.GetVarInstances(), tn.Nodes);
					tn.Expand();
				}
			}
			scenes.Expand();
			tree.Nodes[5].Nodes.Clear();
			if (DB.CurrentScene != null)
			{
				tree.Nodes[5].Tag = DB.CurrentScene.folder_viewpoints;
				DBGUI.FillFolders(tree.Nodes[5].Nodes, DB.CurrentScene.folder_viewpoints, ClassNameType.ClassName);
			}
		}

		void SceneChanged(object sender, SceneManager.SceneChangedArgs sca)
		{
			if (sca.OldScene != null)
			{
				sca.OldScene.SceneStructureChanged -= SceneStructureChanged;
				sca.OldScene.selection.SelectionChanged -= SelectionChanged;
			}
			UndoRedo.SetUndoObject(sca.NewScene, null);
			if (sca.NewScene != null)
			{
				sca.NewScene.SceneStructureChanged += SceneStructureChanged;
				sca.NewScene.selection.SelectionChanged += SelectionChanged;
				foreach (PluginRender r in DB.plugin_manager.plugin_renders)
					if (r is IRender)
						((IRender)r).Init(DBGUI.control3d, view, sca.NewScene);
			}
			FillScenes();
		}

		void SceneStructureChanged(object sender, EventArgs e)
		{
			FillScenes();
		}

		void SelectionChanged(object sender, EventArgs e)
		{
			IVisual current = DB.CurrentScene.selection.GetCurrent();
			if (current != null)
				SelectNode(current);
		}

		void tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node.Tag is ItemViewPoint)
				view.SetCurrentFromViewPoint((ItemViewPoint)e.Node.Tag);
			else if (e.Node.Tag is RootNode)
				((RootNode)e.Node.Tag).Selected = true;
		}

		#endregion

		#region IMainForm

		public void SetTreeNodeText(object tag, string text)
		{
			ToolsUI.SetTreeNodeText(tree.Nodes, tag, text);
		}

		public void SelectNode(object obj)
		{
			TreeNode tn = ToolsUI.FindNode(tree.Nodes, obj);
			if (tn != null)
				tree.SelectedNode = tn;
		}

		public void UpdateMaterials()
		{
			if (tree.Nodes.Count > 2)
				DBGUI.FillFolders(tree.Nodes[2].Nodes, DB.model.folder_materials, ClassNameType.ClassName);
		}

		public void SetTreeStructureVisibility(bool IsVisible)
		{
			((SplitContainer)tree.Parent.Parent).Panel1Collapsed = !IsVisible;
		}

		public void ClearGUI()
		{
			tree.Nodes.Clear();
			Tools.clipboard_var_instances.Clear();
		}

		public void UpdateHeaderText()
		{
			Text = DB.version + " - " + FileHandle.Filename;
		}

		#endregion

		#region IMessageForm

		public void SetMessage(string text, bool highlight)
		{
			message.Text = text;
			message.ForeColor = highlight ? Color.Red : SystemColors.ControlText;
		}

		public void CheckMessage()
		{
			message.ForeColor = SystemColors.ControlText;
		}

		#endregion
	}
}
