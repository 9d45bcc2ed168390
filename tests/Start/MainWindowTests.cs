using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calbedex;
using Calbedex.Graphics3D;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.FileFormats;
using VConfigData.Gui;
using VConfigData.Importers;
using VConfigData.Render;
using Xunit;

namespace Tests.Start
{
	public class MainWindowTests
	{
		/// <summary>The main window with the file dialogs answered by a list of file names.</summary>
		class ScriptedMain : frmMain
		{
			public Queue<string> files = new Queue<string>();
			protected override string ChooseFile(FileDialog dialog) { return files.Dequeue(); }
		}

		static ScriptedMain started;

		/// <summary>The program started once, as Main starts it, in web server mode so that no dialog opens.</summary>
		static ScriptedMain Started()
		{
			DB.CurrentRunMode = DB.eRunMode.WEBSERVER;
			if (started == null)
				Program.Start(started = new ScriptedMain(), null);
			return started;
		}

		/// <summary>A new model made through File > New in a fresh folder.</summary>
		static string NewModel(ScriptedMain frm)
		{
			string dir = Path.Combine(Path.GetTempPath(), "vcs_" + Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			frm.files.Enqueue(Path.Combine(dir, "model.dcm"));
			Click(frm, "&File", "&New...");
			return FileHandle.Filename;
		}

		static void Click(Form frm, string menu, string item)
		{
			MenuItem m = frm.Menu.MenuItems.Cast<MenuItem>().Single(i => i.Text == menu);
			m.MenuItems.Cast<MenuItem>().Single(i => i.Text == item).PerformClick();
		}

		static TreeNode Node(TreeNodeCollection nodes, string text)
		{
			return nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);
		}

		[Fact]
		public void MenuCommandsOpenEditUndoAndSaveAModel()
		{
			ScriptedMain frm = Started();
			Assert.Equal(new[] { "Classes", "Elements", "Materials", "Data Views", "Scenes", "View Points" }, frm.tree.Nodes.Cast<TreeNode>().Select(n => n.Text));

			// a small model: class Table holding the element Box
			string small = NewModel(frm);
			ItemElement box = new ItemElement(DB.model, "Box");
			box.ParentFolder = DB.model.folder_elements;
			box.scene_root = new InstanceBase();
			ItemClass table = DB.model.GetClass("RootClass").CreateChild().GetClass();
			table.Name = "Table";
			box.CreateInstance(table).Name = "Top";
			Click(frm, "&File", "&Save");

			NewModel(frm);
			Assert.Null(Node(frm.tree.Nodes[0].Nodes, "Table"));
			frm.files.Enqueue(small);
			Click(frm, "&File", "&Open...");
			TreeNode classnode = Node(frm.tree.Nodes[0].Nodes, "Table");
			Assert.NotNull(classnode);
			Assert.Equal("Box", frm.tree.Nodes[1].Nodes[0].Text);

			Scene scene = DB.CurrentScene;
			frm.view.Create(classnode.Tag, new Vector3(2, 0, 0));
			Assert.Equal("Table", scene.GetVarInstances().Single().Name);
			Assert.Equal(2, ((IVisual)scene.selection.GetCurrent()).GetPosition().X);
			Assert.Equal("Table", Node(frm.tree.Nodes[4].Nodes, "NewScene").Nodes[0].Text);
			Click(frm, "&Edit", "&Undo");
			Assert.Empty(scene.GetVarInstances());
			Click(frm, "&Edit", "&Redo");
			Click(frm, "&Edit", "&Copy");
			Click(frm, "&Edit", "&Paste");
			Assert.Equal(2, scene.GetVarInstances().Count);
			Click(frm, "&Edit", "&Delete");
			Assert.Single(scene.GetVarInstances());

			int version = DB.model.version;
			Click(frm, "&File", "&Save");
			Assert.Equal(version + 1, DB.model.version);
			Assert.True(LoadSave.Load(small));
			Assert.Equal(version + 1, DB.model.version);
		}

		[Fact]
		public void ImportedImagesAndSceneGraphsArePlacedAndOpenAgain()
		{
			ScriptedMain frm = Started();
			string file = NewModel(frm);
			string dir = Path.GetDirectoryName(file);
			string png = Path.Combine(dir, "plan.png"), dc3 = Path.Combine(dir, "parts.dc3");
			using (var bmp = new System.Drawing.Bitmap(4, 2))
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			DC3File.SaveInstanceBase(dc3, Tests.Render.DC3FileTests.Scene());

			string name = "";
			Assert.True(SceneImport.ImportFile(png, new Vector3(1, 0, 0), ref name));
			name = "";
			Assert.True(SceneImport.ImportFile(dc3, new Vector3(3, 0, 0), ref name));
			Assert.Equal(new[] { typeof(ClassInstanceImage), typeof(ClassInstanceSceneGraph) }, DB.CurrentScene.GetVarInstances().Select(v => v.GetType()));

			string dcz = Path.ChangeExtension(file, ".dcz");
			frm.files.Enqueue(dcz);
			Click(frm, "&File", "Save Scene Pack...");
			Click(frm, "&File", "&Save");
			Assert.True(LoadSave.Load(file));
			Assert.True(DB.scenemanager.OpenScene(dcz, true));
			Assert.Equal(new[] { typeof(ClassInstanceImage), typeof(ClassInstanceSceneGraph) }, DB.CurrentScene.GetVarInstances().Select(v => v.GetType()));
		}

		[Fact]
		public void AWallItemClassKeepsItsInterfaceWhenOpenedAgain()
		{
			ScriptedMain frm = Started();
			string file = NewModel(frm);
			ItemClass door = DB.model.GetClass("RootClass").CreateChild().GetClass();
			door.Name = "Door";
			Assert.NotNull(door.ImplementOldInterface(OldItemInterface.FindInterface(WallItemInterface.InterfaceName)));
			Click(frm, "&File", "&Save");

			Assert.True(LoadSave.Load(file));
			Assert.True(DB.model.GetClass("Door").ImplementsOldInterface(WallItemInterface.InterfaceName));
		}

		[Fact]
		public void TheDefaultRenderScriptOfAnOpenedModelRunsWhenTheViewRenders()
		{
			ScriptedMain frm = Started();
			string file = NewModel(frm);
			RenderScript script = new RenderScript("Plain");
			DB.model.render_scripts.Add(script);
			DB.model.SetDefaultRenderScript(script);
			Click(frm, "&File", "&Save");

			Assert.True(LoadSave.Load(file));
			DB.rendermanager.RenderSingle(DBGUI.control3d);
			Assert.Equal(RenderScript.CompileStatus.Compiled, DB.model.GetDefaultRenderScript().Compiled);
		}
	}
}
