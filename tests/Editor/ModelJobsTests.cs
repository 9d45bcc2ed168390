using System;
using System.IO;
using System.Linq;
using System.Xml;
using VConfig.Data;
using VConfig.Graphics3D;
using Xunit;

namespace Tests.Editor
{
	/// <summary>An option a plug-in keeps in the model.</summary>
	public class UnitsOption : IGlobalOption
	{
		public string Unit = "mm";
		public string Title { get { return "Units"; } }
		public int ImageIndex { get { return 0; } }
		public System.Collections.Generic.List<string> GetDependentFiles() { return null; }
		public void Load(XmlNode node) { Unit = node.Attributes["Unit"].Value; }
		public void Save(XmlWriter writer) { writer.WriteStartElement("Units"); writer.WriteAttributeString("Unit", Unit); writer.WriteEndElement(); }
		public void Dispose() { }
	}

	public class ModelJobsTests
	{
		[Fact]
		public void SaveAsKeepsOptionsAndClassesAreFixedUpFromTheirFiles()
		{
			EventHandler add_option = (s, e) => DB.model.AddOption(new UnitsOption());
			DB.NewModel += add_option;
			try
			{
				string file = Fixture.NewModel();
				((UnitsOption)DB.model.GetOption("Units")).Unit = "cm";
				ItemClass chair = DB.model.GetClass("RootClass").CreateChild().GetClass();
				chair.Name = "Chair";
				chair.AddVariable(new VarInstanceFloat("Height", 0.8f));
				LoadSave.Save();

				string copy = Path.Combine(Path.GetDirectoryName(file), "copy.dcm");
				LoadSave.Save(copy);
				Assert.Equal(copy, FileHandle.Filename);
				Assert.True(File.Exists(Path.Combine(FileHandle.GetClassDir(), "Chair.cls")));
				Assert.True(LoadSave.Load(copy));
				Assert.Equal("cm", ((UnitsOption)DB.model.GetOption("Units")).Unit);

				// a class file changed beside the model is taken in again
				string chair_file = Path.Combine(FileHandle.GetClassDir(), "Chair.cls");
				XmlDocument cls = new XmlDocument();
				cls.Load(chair_file);
				cls.SelectSingleNode("Class/Variables/Variable[@Name='Height']").Attributes["Value"].Value = "0.9";
				cls.Save(chair_file);
				DB.model.FixUpClasses();
				Assert.Equal(0.9, ((VarInstanceFloat)DB.model.GetClass("Chair").FindVariable("Height")).Value, 3);
			}
			finally
			{
				DB.NewModel -= add_option;
			}
		}

		[Fact]
		public void ClassesAreCopiedSavedAndSeenChanged()
		{
			string file = Fixture.NewModel();
			ItemClass chair = DB.model.GetClass("RootClass").CreateChild().GetClass();
			chair.Name = "Chair";
			chair.AddVariable(new VarInstanceString("Color", "red"));
			string path = Path.Combine(Path.GetDirectoryName(file), "chair.cls");
			chair.SaveToFile(path);

			ItemClass loaded = new ItemClass(true);
			Assert.True(loaded.LoadFromFile(path));
			Assert.False(loaded.IsModified());
			((VarInstanceString)loaded.FindVariable("Color")).Value = "blue";
			Assert.True(loaded.IsModified());

			ItemClass copy = chair.Copy();
			Assert.Equal("Copy of Chair", copy.Name);
			Assert.Same(chair.Parent, copy.Parent);
			Assert.Equal("red", ((VarInstanceString)copy.FindVariable("Color")).Value);
			Assert.NotEqual(chair.GetXmlHash(), copy.GetXmlHash());
		}

		[Fact]
		public void MaterialsAreMergedAndPruned()
		{
			Fixture.NewModel();
			ItemMaterial a = new ItemMaterial(true) { Name = "A" }, b = new ItemMaterial(true) { Name = "B" }, c = new ItemMaterial(true) { Name = "C" };
			a.ParentFolder = b.ParentFolder = DB.model.folder_materials.CreateChild("Old");
			c.ParentFolder = DB.model.folder_materials;
			c.Diffuse = System.Drawing.Color.Red;
			ItemElement box = new ItemElement(DB.model, "Box");
			InstanceNode node = new InstanceNode();
			node.Material.item_material = b;
			box.scene_root = node;

			Assert.True(Tools3D.MergeEqualMaterials());
			Assert.Same(a, node.Material.item_material);
			Assert.Equal(new[] { "A", "C" }, DB.model.GetMaterialNames().OrderBy(s => s));
			Assert.Equal("Shared Materials", a.ParentFolder.Name);
			Assert.DoesNotContain(DB.model.folder_materials.Children.OfType<ItemFolder>(), f => f.Name == "Old");

			Tools3D.RemoveUnusedMaterials();
			Assert.Equal(new[] { "A" }, DB.model.GetMaterialNames());
		}

		[Fact]
		public void DisplayOptionsComeFromTheOptionsFile()
		{
			Assert.True(File.Exists(Options.OptionsFilePath));
			Calbedex.DisplayOption.InitializeOptions();
			Assert.True(Calbedex.DisplayOption.AntiAliasing);
			Assert.Equal(60f, Calbedex.DisplayOption.GetMaxFPS());
			Assert.Equal(0.1f, Calbedex.DisplayOption.NearPlane, 4);
			Assert.True(RunmodeOption._SaveSceneBackupFiles);
		}
	}
}
