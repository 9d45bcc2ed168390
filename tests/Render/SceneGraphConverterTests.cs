using System.Linq;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.Graphics3D;
using Xunit;

namespace Tests.Render
{
	public class SceneGraphConverterTests
	{
		[Fact]
		public void ProcessSplitsOpaqueAndTransparentIntoCpuMeshesWithTransformsBurnedIn()
		{
			RenderNode opaque, transparent;
			SceneGraphConverter.Process(DC3FileTests.Scene(), true, true, out opaque, out transparent);

			var red = opaque.Children.Single();
			Assert.Equal("red", red.Material.Name);
			Assert.Equal(4, red.CPUMesh.Positions.Distinct().Count());
			var glass = transparent.Children.Single();
			Assert.Equal("glass", glass.Material.Name);
			// quad b sits 5 up by its node transform; the output is relative to the first vertex (0,0,0)
			Assert.Contains(new Vector3(3, 1, 5), glass.CPUMesh.Positions.Select(p => Vector3.TransformCoordinate(p, glass.Transform * transparent.Transform)));
		}

		[Fact]
		public void ProcessForCompactGroupsMaterialsAndStoresTheirIndexInTheFaceIds()
		{
			RenderNode opaque, transparent;
			SceneGraphConverter.ProcessForCompact(DC3FileTests.Scene(), out opaque, out transparent);

			var red = opaque.Children.Single();
			Assert.Equal(new[] { "red" }, red.GroupOfMaterials.Select(m => m.Name));
			Assert.Equal(new[] { 0 }, red.CPUMesh.FaceIDs.Distinct());
			var glass = transparent.Children.Single();
			Assert.Equal(new[] { "glass" }, glass.GroupOfMaterials.Select(m => m.Name));
			// transparent materials start a new group of 2^3: index 8 is group 1, slot 0
			Assert.Equal(new[] { 1 }, glass.CPUMesh.FaceIDs.Distinct());
			Assert.NotNull(red.SubMeshes);
		}
	}
}
