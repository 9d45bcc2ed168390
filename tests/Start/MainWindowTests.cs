using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calbedex;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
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
			DB.CurrentRunMode = DB.eRunMode.WEBSERVER;
			string dir = Path.Combine(Path.GetTempPath(), "vcs_" + Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			string small = Path.Combine(dir, "small.dcm"), other = Path.Combine(dir, "other.dcm");
			ScriptedMain frm = new ScriptedMain();
			Program.Start(frm, null);
			Assert.Equal(new[] { "Classes", "Elements", "Materials", "Data Views", "Scenes", "View Points" }, frm.tree.Nodes.Cast<TreeNode>().Select(n => n.Text));

			// a small model: class Table holding the element Box
			frm.files.Enqueue(small);
			Click(frm, "&File", "&New...");
			ItemElement box = new ItemElement(DB.model, "Box");
			box.ParentFolder = DB.model.folder_elements;
			box.scene_root = new InstanceBase();
			ItemClass table = DB.model.GetClass("RootClass").CreateChild().GetClass();
			table.Name = "Table";
			box.CreateInstance(table).Name = "Top";
			Click(frm, "&File", "&Save");

			frm.files.Enqueue(other);
			Click(frm, "&File", "&New...");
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
	}
}
