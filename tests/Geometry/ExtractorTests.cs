using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Calbedex.Shared.Geometry3D;
using NavisworksPlugin;
using Xunit;

namespace Tests.Geometry
{
	public class ExtractorTests
	{
		// Extractor.Collect itself cannot run under Mono (its cancel check calls WPF's MessageBox); this goes the same way:
		// the host hands the item's triangles to a collector, whose mesh the material mesh places at every instance.
		[Fact]
		public void MaterialMeshPlacesCollectedMeshAtEachInstance()
		{
			var model = new Document().AddModel("a.nwd");
			var item = model.RootItem.AddChild("tri", "Solid");
			item.Geometry = new ModelGeometry { ActiveTransform = new Transform3D(new Matrix3(1, 0, 0, 0, 1, 0, 0, 0, 1), new Vector3D(10, 0, 0)) };
			item.Geometry.AddTriangle(new Point3D(0, 0, 0), new Point3D(1, 0, 0), new Point3D(0, 1, 0));
			var atItem = Double4x4.CreateTranslation(new Double3(10, 0, 0));

			var collector = new MeshCollector { step = 0.001, invStep = 1000 };
			foreach (InwOaFragment3 f in ComApiBridge.ToInwOaPath(item).Fragments())
			{
				collector.SetTransform(f.GetLocalToWorldMatrix());
				f.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, collector);
			}
			collector.SetActiveTransform(atItem);
			collector.ProcessMesh();

			var material = new Converter.MaterialMeshes();
			material.MeshInstances.Add(1, new MeshInstances(collector));
			material.MeshInstances[1].instances.Add(new InstanceData(atItem, false, 7));
			material.MeshInstances[1].instances.Add(new InstanceData(Double4x4.CreateTranslation(new Double3(0, 0, 5)), true, 8));
			material.ProcessMeshes(new WriteMeshObject { scale = 2, offset = new Double3(10, 0, 0) });

			var geo = material.ItemGeo;
			Assert.Equal(2, material.Triangles);
			Assert.Equal(new[] { 7, 8 }, geo.faceids);
			// (y, z, x) of the offset positions, scaled: the first instance back at the item, the second 5 up and mirrored
			Assert.Equal(new SlimDX.Vector3(0, 0, 0), geo.vertices[geo.faces[0]]);
			Assert.Equal(new SlimDX.Vector3(0, 0, 2), geo.vertices[geo.faces[1]]);
			Assert.Equal(new SlimDX.Vector3(2, 0, 0), geo.vertices[geo.faces[2]]);
			Assert.Equal(new SlimDX.Vector3(0, 10, -18), geo.vertices[geo.faces[3]]);
			Assert.Equal(new SlimDX.Vector3(0, 10, -20), geo.vertices[geo.faces[4]]);
			Assert.Equal(new SlimDX.Vector3(2, 10, -20), geo.vertices[geo.faces[5]]);
		}
	}
}
