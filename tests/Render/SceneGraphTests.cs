using System.IO;
using System.Linq;
using System.Xml;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.Render;
using Xunit;

namespace Tests.Render
{
	public class SceneGraphTests
	{
		internal static XmlNode SaveToNode(System.Action<XmlWriter> save)
		{
			var sw = new StringWriter();
			using (var xw = XmlWriter.Create(sw)) save(xw);
			var doc = new XmlDocument();
			doc.LoadXml(sw.ToString());
			return doc.DocumentElement;
		}

		[Fact]
		public void InstanceBaseSavesLoadsCopiesAndBoundsItsChildren()
		{
			var root = DC3FileTests.Scene();
			root.transform = Matrix.Translation(10, 0, 0);
			root.LightSources.Add(new LightSource() { Position = new Vector3(1, 2, 3) });
			root.Children[0].Visible.Value = false;

			var box = root.GetBoundingBox();
			Assert.Equal(new Vector3(10, 0, 0), box.min);
			Assert.Equal(new Vector3(13, 1, 5), box.max);

			var node = SaveToNode(w => { w.WriteStartElement("Child"); root.Save(w); w.WriteEndElement(); });
			var loaded = (InstanceBase)VarInstance.LoadVar(node);
			Assert.Equal(root.transform, loaded.transform);
			Assert.Equal(new Vector3(1, 2, 3), loaded.LightSources.Single().Position);
			Assert.Equal(new[] { "a", "b" }, loaded.Children.Select(c => c.Name));
			Assert.IsType<InstanceNode>(loaded.Children[1]);
			Assert.False(loaded.Children[0].Visible.Value);
			Assert.Same(loaded, loaded.Children[1].parent);
			Assert.Equal(5, loaded.Children[1].transform.M43);

			var copy = root.Copy();
			Assert.NotSame(root.Children[1], copy.Children[1]);
			Assert.Same(((InstanceNode)root.Children[1]).geometry, ((InstanceNode)copy.Children[1]).geometry);
			Assert.Equal("glass", ((InstanceNode)copy.Children[1]).Material.item_material.Name);
			Assert.Same(copy, copy.Children[0].parent);
		}

		[Fact]
		public void TheOpaqueChildOfAGlassNodeIsDrawnInTheOpaquePass()
		{
			RenderTests.EnsureDevice();
			var root = DC3FileTests.Scene();
			InstanceBase red = root.Children[0], glass = root.Children[1];
			root.Children.Remove(red);
			glass.Children.Add(red);
			glass.transform = Matrix.Identity;
			red.transform = Matrix.Translation(0, 0, 7);
			DB.SceneRenderer.World = Matrix.Identity;
			glass.Draw(Matrix.Identity, false, InstanceBase.TransparencySelect.OpaqueOnly, null);
			Assert.Equal(red.transform, DB.SceneRenderer.World);
			DB.SceneRenderer.World = Matrix.Identity;
		}

		[Fact]
		public void MaterialsOfTheModelGetUniqueNamesFoldersAndRoundTrip()
		{
			Tests.Editor.Fixture.NewModel();
			var model = DB.model;
			var steel = new ItemMaterial(true, "steel") { Diffuse = System.Drawing.Color.FromArgb(1, 2, 3), TransparencyPercent = 25, IsTransparent = true, fx_filename = "metal.fx" };
			var steel2 = new ItemMaterial(true, "Steel");
			Assert.Equal("Steel1", steel2.Name);
			steel.ParentFolder = model.folder_materials.CreateChild("metals");
			Assert.Equal("metals/", steel.Path);
			Assert.Same(steel, model.GetMaterial("metals/steel"));
			Assert.Null(model.GetMaterial("other/steel"));

			var node = SaveToNode(steel.Save);
			model.RemoveMaterial(steel);
			var loaded = new ItemMaterial(true);
			loaded.Load(node);
			Assert.Equal("steel", loaded.Name);
			Assert.Equal(steel.material_id, loaded.material_id);
			Assert.Equal(steel.Diffuse.ToArgb(), loaded.Diffuse.ToArgb());
			Assert.Equal(25, loaded.TransparencyPercent);
			Assert.True(loaded.IsTransparent);
			Assert.Equal("metal.fx", loaded.fx_filename);
			Assert.Same(steel.ParentFolder, loaded.ParentFolder);
			Assert.Same(loaded, model.GetMaterial(steel.material_id, 1));
		}
	}
}
