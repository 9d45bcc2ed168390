using System.Linq;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.Graphics3D;
using Xunit;

namespace Tests.Render
{
	public class GeometryCombinerTests
	{
		[Fact]
		public void CombineGeometriesMergesNodesOfTheSameMaterial()
		{
			RenderTests.EnsureDevice();
			var scene = DC3FileTests.Scene();
			var red = ((InstanceNode)scene.Children[0]).Material.item_material;
			var c = new InstanceNode();
			c.geometry = ((InstanceNode)scene.Children[0]).geometry;
			c.Material.item_material = red;
			c.transform = Matrix.Translation(0, 10, 0);
			scene.Children.Add(c);

			// three nodes in two groups are not worth it unless asked for
			Assert.Null(GeometryCombiner.CombineGeometries(scene, false, false));

			var combined = GeometryCombiner.CombineGeometries(scene, true, false);
			Assert.Equal(2, combined.Children.Count);
			var merged = combined.Children.Cast<InstanceNode>().Single(n => n.Material.item_material == red);
			Assert.Equal(4, merged.geometry.Polygons);
			var world = merged.geometry.vertices.Select(v => Vector3.TransformCoordinate(v, merged.transform)).ToList();
			Assert.Contains(new Vector3(1, 1, 0), world);
			Assert.Contains(new Vector3(1, 11, 0), world);
		}
	}
}
