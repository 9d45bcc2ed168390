using System;
using System.IO;
using System.Linq;
using VConfig.Data;
using Xunit;

namespace Tests.Editor
{
	/// <summary>The editor's main form as the model sees it (it clears its views when a model is reset).</summary>
	public class MainForm : System.Windows.Forms.Form, IMainForm
	{
		public int Cleared;
		public void SetTreeNodeText(object tag, string text) { }
		public void SelectNode(object obj) { }
		public void UpdateMaterials() { }
		public void SetTreeStructureVisibility(bool IsVisible) { }
		public void ClearGUI() { Cleared++; }
		public void UpdateHeaderText() { }
	}

	public static class Fixture
	{
		/// <summary>A new model (LoadSave.NewModel) in a fresh folder; web server mode so no dialog opens.</summary>
		public static string NewModel()
		{
			DB.CurrentRunMode = DB.eRunMode.WEBSERVER;
			if (DB.main_form == null)
			{
				DB.main_form = new MainForm();
				DB.main_control = DB.frm_main_form;
			}
			string dir = Path.Combine(Path.GetTempPath(), "vcm_" + Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "model.dcm");
			LoadSave.NewModel(file);
			return file;
		}
	}

	public class ModelFileTests
	{
		[Fact]
		public void NewModelSavesAndOpensAgainWithItsContents()
		{
			string file = Fixture.NewModel();
			Assert.True(File.Exists(file));
			Assert.NotNull(DB.CurrentScene);

			VConfig.Data.Model m = DB.model;
			ItemClass root = m.GetClass("RootClass");
			ItemClass chair = root.CreateChild().GetClass();
			chair.Name = "Chair";
			chair.AddVariable(new VarInstanceFloat("Height", 0.8f));
			ItemClass armchair = chair.CreateChild().GetClass();
			armchair.Name = "ArmChair";

			ItemFolder fabrics = m.folder_materials.CreateChild("Fabrics");
			ItemMaterial red = new ItemMaterial(true) { Name = "Red" };
			red.ParentFolder = fabrics;
			new ItemMaterial(true) { Name = "Blue" }.ParentFolder = m.folder_materials;
			ItemDataView view = new ItemDataView(m);
			view.ParentFolder = m.folder_dataviews.CreateChild("Reports");
			ItemElement element = new ItemElement(m, "Box");
			element.ParentFolder = m.folder_elements;
			m.folder_organizer.CreateChild("Seating").Children.Add(new ItemClassInitializer(armchair.HolderProxy, "Height=1", "High chair"));

			LoadSave.Save();
			Assert.True(LoadSave.Load(file));

			m = DB.model;
			Assert.NotNull(m.GetClass("ArmChair"));
			Assert.NotNull(m.GetClass("ArmChair").Parent);
			Assert.Equal("Chair", m.GetClass("ArmChair").Parent.Name);
			Assert.NotNull(m.GetClass("ArmChair").FindVariable("Height"));
			Assert.Equal(new[] { "Blue", "Red" }, m.GetMaterialNames().OrderBy(s => s));
			Assert.Equal("Fabrics", m.GetMaterial("Red").ParentFolder.Name);
			Assert.Same(m.folder_materials, m.GetMaterial("Red").ParentFolder.ParentFolder);
			Assert.Equal("Reports", m.GetDataViews().Single().ParentFolder.Name);
			Assert.Equal("Box", m.GetElements().Single().Name);
			ItemClassInitializer ici = ((ItemFolder)m.folder_organizer.Children[0]).Children.OfType<ItemClassInitializer>().Single();
			Assert.Equal("High chair", ici.GUIName);
			Assert.Equal("Height=1", ici.Initializer);
			Assert.Equal("ArmChair", ici.ICP.Name);
			Assert.NotNull(DB.CurrentScene);
		}

		[Fact]
		public void AnElementOutsideAnyFolderOpensAgain()
		{
			string file = Fixture.NewModel();
			new ItemElement(DB.model, "Loose");
			LoadSave.Save();
			Assert.True(LoadSave.Load(file));
			Assert.NotNull(DB.model.GetElement("Loose"));
		}
	}
}
