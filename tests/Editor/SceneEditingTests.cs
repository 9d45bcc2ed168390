using System.Collections.Generic;
using System.Linq;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using Xunit;

namespace Tests.Editor
{
	/// <summary>A global's rule that counts the instances placed in the scene it runs in.</summary>
	public class PlacedCountPlugin : CountingPlugin
	{
		public int Placed;
		public override bool VariablesUpdated(ClassInstance o, ItemClass c, System.Guid f, Scene s) { Placed = s.GetVarInstances().Count; return true; }
		public override string GetName() { return "PlacedCount"; }
	}

	public class SceneEditingTests
	{
		/// <summary>A model with class "Table" holding the element "Box", and a new scene.</summary>
		internal static ItemClassInitializer TableModel()
		{
			Fixture.NewModel();
			ItemElement box = new ItemElement(DB.model, "Box");
			box.ParentFolder = DB.model.folder_elements;
			box.scene_root = new InstanceBase();
			ItemClass table = DB.model.GetClass("RootClass").CreateChild().GetClass();
			table.Name = "Table";
			table.AddVariable(new VarInstanceFloat("Width", 1.2f));
			box.CreateInstance(table).Name = "Top";
			UndoRedo.SetUndoObject(DB.CurrentScene, null);
			return new ItemClassInitializer(table.HolderProxy, "Width=2", "");
		}

		static string State(Scene scene)
		{
			return string.Join(";", scene.GetVarInstances().OrderBy(v => v.Name).Select(v => v.Name + ":" + ((IVisual)v.Variables.OfType<ElementInstance>().First()).GetPosition().X));
		}

		[Fact]
		public void PlaceDeleteGroupPasteAndSplitAreUndoneAndRedone()
		{
			ItemClassInitializer table = TableModel();
			Scene scene = DB.CurrentScene;
			Calbedex.SceneView3D placer = new Calbedex.SceneView3D(null);

			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, table, scene.item_class, new Vector3(1, 0, 0)));
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, table, scene.item_class, new Vector3(3, 0, 0)));
			ClassInstance first = (ClassInstance)scene.GetVarInstances()[0];
			Assert.Equal(2.0, ((VarInstanceFloat)first.FindVariable("Width")).Value);
			Assert.Equal(2, scene.GetClassInstances().Count);
			string placed = State(scene);

			List<IVisual> all = new List<IVisual>();
			Tools.FindIVisuals(scene.GetVarInstances(), ref all);
			scene.selection.SelectList(all);
			CommandTools.GroupSelection(scene);
			Assert.Single(scene.Groups);
			scene.selection.Clear();
			scene.selection.Select(all[0]);
			Assert.Equal(2, scene.selection.Count);	// a group is selected whole
			CommandTools.UnGroupSelection(scene);
			Assert.Empty(scene.Groups);
			UndoRedo.Undo();
			Assert.Single(scene.Groups);
			Assert.Same(scene.Groups[0], all[1].ParentGroup);

			scene.selection.Clear();
			scene.selection.Select(all[0]);
			Tools.InitCopySelection(scene.selection);
			Tools.Paste(scene.selection, scene, placer, new Vector3(7, 0, 0));
			Assert.Equal(4, scene.GetVarInstances().Count);	// the whole group is copied
			Assert.Equal(2, scene.Groups.Count);	// into a group of its own
			UndoRedo.Undo();
			Assert.Equal(placed, State(scene));
			UndoRedo.Redo();
			Assert.Equal(4, scene.GetVarInstances().Count);
			UndoRedo.Undo();

			scene.selection.Clear();
			scene.selection.Select(all[1]);
			CommandTools.DeleteSelection(scene);
			Assert.Empty(scene.GetVarInstances());	// the group goes as a whole
			Assert.Empty(scene.Groups);
			UndoRedo.Undo();
			Assert.Equal(placed, State(scene));
			Assert.Single(scene.Groups);
			UndoRedo.Redo();
			Assert.Empty(scene.GetVarInstances());
			UndoRedo.Undo();
			UndoRedo.Undo();
			UndoRedo.Undo();
			Assert.Single(scene.GetVarInstances());
			UndoRedo.Redo();
			Assert.Equal(placed, State(scene));

			// a module of two tables is split into its tables
			ItemClass room = DB.model.GetClass("RootClass").CreateChild().GetClass();
			room.Name = "Room";
			foreach (string name in new[] { "A", "B" })
			{
				ClassInstance part = table.ICP.GetClass().CreateInstance();
				part.Name = name;
				part.ParentContainer = room;
			}
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, new ItemClassInitializer(room.HolderProxy, "", ""), scene.item_class, new Vector3(0, 0, 5)));
			Assert.True(SplitCommand.CanSplitSelection(scene));
			UndoRedo.AddAndExecuteCommand(new SplitCommand(scene));
			Assert.Equal("A,B,Table,Table1", string.Join(",", scene.GetVarInstances().Select(v => v.Name).OrderBy(s => s)));
			UndoRedo.Undo();
			Assert.Equal("Room", scene.GetVarInstances().Last().Name);
			Assert.Equal(3, scene.GetVarInstances().Count);
		}

		[Fact]
		public void UndoingAPlacementTellsTheViewsThatNothingIsSelected()
		{
			ItemClassInitializer table = TableModel();
			Scene scene = DB.CurrentScene;
			PlacedCountPlugin plugin = new PlacedCountPlugin();
			DB.plugin_manager.class_plugins.Add(plugin);
			ItemGlobal counter = new ItemGlobal(true);
			counter.Functions.Add(new FuncSpec(plugin.GetName(), counter));
			scene.SceneGlobals.Add(counter.CreateInstance());
			try
			{
				UndoRedo.AddAndExecuteCommand(new CreateClass(scene, new Calbedex.SceneView3D(null), table, scene.item_class, new Vector3(0, 0, 0)));
				scene.selection.LazyCallWaitingEvents();
				Assert.Equal(1, scene.selection.Count);
				Assert.Equal(1, plugin.Placed);
				int changes = 0;
				scene.selection.SelectionChanged += delegate { changes++; };
				UndoRedo.Undo();
				scene.selection.LazyCallWaitingEvents();
				Assert.Equal(0, scene.selection.Count);
				Assert.Equal(1, changes);
				// the globals run on the scene without the instance
				Assert.Equal(0, plugin.Placed);
			}
			finally
			{
				DB.plugin_manager.class_plugins.Remove(plugin);
			}
		}

		[Fact]
		public void TransactionRollsBackAndCommits()
		{
			ItemClassInitializer table = TableModel();
			Scene scene = DB.CurrentScene;
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, new Calbedex.SceneView3D(null), table, scene.item_class, new Vector3(0, 0, 0)));
			VarInstanceFloat width = (VarInstanceFloat)((ClassInstance)scene.GetVarInstances()[0]).FindVariable("Width");
			Transaction t = new Transaction(new List<VarInstance> { width });
			t.Start();
			width.Value = 5;
			t.RollBack();
			Assert.Equal(2.0, width.Value);
			t.Start();
			width.Value = 6;
			t.Commit();
			t.RollBack();
			Assert.Equal(6.0, width.Value);
		}
	}
}
