using System.IO;
using System.Linq;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.FileFormats;
using Xunit;

namespace Tests.Editor
{
	public class ElementTests
	{
		[Fact]
		public void ElementsImportDc3FilesAndAssetsPreloadThem()
		{
			string file = Fixture.NewModel();
			InstanceNode node = new InstanceNode();
			node.geometry = new ItemGeometry();
			node.geometry.vertices = new[] { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0, 0, 1) };
			node.geometry.normals = new[] { new Vector3(0, 1, 0), new Vector3(0, 1, 0), new Vector3(0, 1, 0) };
			node.geometry.faces = new[] { 0, 1, 2 };
			string dc3 = Path.Combine(Path.GetDirectoryName(file), "plate.dc3");
			DC3File.SaveInstanceBase(dc3, node);

			ItemElement plate = new ItemElement(DB.model, "Plate");
			plate.ParentFolder = DB.model.folder_elements;
			Assert.True(plate.LoadFile(dc3, false, false));
			Assert.Equal(2f, plate.scene_root.GetBoundingBox().max.X, 3);
			Assert.True(File.Exists(plate.GetFullFilePath()));

			// an instance of it in the scene shows its own copy of the graph
			ElementInstance placed = plate.CreateInstance(DB.CurrentScene.item_class);
			Assert.Equal(2f, placed.GetLocalAABBox().max.X, 3);

			// an asset of the model is loaded ahead and then at hand
			File.Copy(dc3, Path.Combine(FileHandle.GetAssetDir(), "plate.dc3"));
			Calbedex.AssetManager.RefreshAssetList();
			Calbedex.AssetManager.PreloadAssets(new[] { "plate" });
			Assert.Equal(2f, Calbedex.AssetManager.GetAsset("plate", true).GetBoundingBox().max.X, 3);
		}
	}
}
