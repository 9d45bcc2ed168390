using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.DXUtils;
using VConfigData.FileFormats;
using VConfigData.Graphics3D;
using Xunit;

namespace Tests.Render
{
	public class DC3FileTests
	{
		static string TempFile() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dc3"); }

		// A quad of two triangles at x offset, faces carrying the id
		static InstanceNode Quad(string name, float x, int id, ItemMaterial mat)
		{
			var node = new InstanceNode();
			node.Name = name;
			node.geometry = new ItemGeometry()
			{
				vertices = new[] { new Vector3(x, 0, 0), new Vector3(x + 1, 0, 0), new Vector3(x + 1, 1, 0), new Vector3(x, 1, 0) },
				normals = Enumerable.Repeat(new Vector3(0, 0, 1), 4).ToArray(),
				faces = new[] { 0, 1, 2, 0, 2, 3 },
				faceids = new[] { id, id },
				DXReadyMesh = true
			};
			node.Material.item_material = mat;
			return node;
		}

		internal static InstanceBase Scene()
		{
			var red = new ItemMaterial(false, "red") { Diffuse = Color.FromArgb(200, 10, 10) };
			var glass = new ItemMaterial(false, "glass") { Diffuse = Color.FromArgb(10, 10, 200), TransparencyPercent = 50, IsTransparent = true };
			var root = new InstanceBase();
			root.Name = "root";
			root.Children.Add(Quad("a", 0, 0, red));
			var b = Quad("b", 2, 1, glass);
			b.transform = Matrix.Translation(0, 0, 5);
			root.Children.Add(b);
			return root;
		}

		[Fact]
		public void SaveInstanceBaseReadsBackGeometryMaterialsAndIds()
		{
			string file = TempFile();
			DC3File.SaveInstanceBase(file, Scene());

			InstanceBase loaded;
			Assert.True(DC3File.Load(file, out loaded, false));
			var nodes = loaded.Children[0].Children.Cast<InstanceNode>().ToList();
			Assert.Equal(new[] { "a", "b" }, nodes.Select(n => n.Name));
			Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, nodes[1].geometry.faces);
			Assert.Equal(new Vector3(3, 1, 0), nodes[1].geometry.vertices[2]);
			Assert.Equal(5, nodes[1].transform.M43);
			Assert.Equal("glass", nodes[1].Material.item_material.Name);
			Assert.Equal(200, nodes[1].Material.item_material.Diffuse.B);
			Assert.True(nodes[1].Material.item_material.IsTransparent);
			Assert.Equal(50, nodes[1].Material.item_material.TransparencyPercent, 3);

			int polys, meshes;
			DC3File.GetStats(file, out polys, out meshes);
			Assert.Equal(4, polys);
			Assert.Equal(2, meshes);

			// Per id sets in world coordinates: id 1 is quad b moved by its transform
			var sets = DC3File.LoadIDVertexSets(file, Matrix.Identity);
			Assert.Equal(2, sets.Count);
			Assert.Contains(new Vector3(3, 1, 5), sets[1].Vertices);
			Assert.Equal(6, sets[1].Indicies.Count);
			File.Delete(file);

			Assert.False(DC3File.Load(file, out loaded, false));
			Assert.Null(loaded);
			Assert.Null(DC3File.LoadIDVertexSets(file, Matrix.Identity));
		}

		[Fact]
		public void NavisworksBuildingBlocksWriteAFileThatLoads()
		{
			string file = TempFile();
			var quad = Quad("q", 0, 7, null);
			using (var bw = new DC3File.BinWriters(false))
			{
				var xmlMem = new MemoryStream();
				var writer = new XmlTextWriter(xmlMem, System.Text.Encoding.ASCII);
				writer.WriteStartDocument();
				writer.WriteStartElement("Scene");
				writer.WriteStartElement("Shape");
				writer.WriteAttributeString("name", "item");
				DC3File.WriteMaterial(writer, bw, new ItemMaterial(false, "wall") { Diffuse = Color.FromArgb(1, 2, 3), TransparencyPercent = 20, IsTransparent = true });
				DC3File.WriteGeometry(writer, bw, quad.geometry);
				writer.WriteEndElement();
				DC3File.EncodeStreamsForCompression(writer, bw);
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
				DC3File.ZipStreams(bw, xmlMem, file);
			}
			InstanceBase loaded;
			Assert.True(DC3File.Load(file, out loaded, false));
			var node = (InstanceNode)loaded.Children[0];
			Assert.Equal(quad.geometry.vertices, node.geometry.vertices);
			Assert.Equal(new[] { 7, 7 }, node.geometry.faceids);
			Assert.Equal("wall", node.Material.item_material.Name);
			Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), node.Material.item_material.Diffuse.ToArgb());
			Assert.Equal(20, node.Material.item_material.TransparencyPercent, 3);
			File.Delete(file);
		}

		[Theory]
		[InlineData(DC3File.RenderNodeFormat.SEPARATEMATERIALS)]
		[InlineData(DC3File.RenderNodeFormat.VERSION2)]
		public void SaveRenderNodeReadsBackPackedVerticesAndMaterials(DC3File.RenderNodeFormat format)
		{
			var red = new ItemMaterial(false, "red") { Diffuse = Color.Red };
			var blue = new ItemMaterial(false, "blue") { Diffuse = Color.Blue };
			// Material index in the top bits of the face ids (version 2 splits by it)
			int m1 = 1 << SceneGraphConverter.PlaceToStoreMaterialsInFaceID;
			var mesh = new CPUMesh()
			{
				Positions = new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 2, 0), new Vector3(10, 0, 1), new Vector3(12, 0, 1), new Vector3(12, 2, 1) },
				Normals = Enumerable.Repeat(new Vector3(0, 0, 1), 6).ToArray(),
				Indices = new[] { 0, 1, 2, 3, 4, 5 },
				FaceIDs = new[] { 3, 4 | m1 }
			};
			var node = new RenderNode() { Material = red, GroupOfMaterials = new List<ItemMaterial>() { red, blue }, CPUMesh = mesh };
			var root = new RenderNode();
			root.Children.Add(node);
			string file = TempFile();
			DC3File.SaveRenderNode(file, format, root);

			InstanceBase loaded;
			Assert.True(DC3File.Load(file, out loaded, false));
			var geos = new List<KeyValuePair<InstanceNode, Vector3[]>>();
			Collect(loaded, Matrix.Identity, geos);
			var all = geos.SelectMany(g => g.Value).ToList();
			Assert.Equal(6, all.Count);
			foreach (var p in mesh.Positions)
				Assert.Contains(all, v => (v - p).Length() < 0.01f);
			if (format == DC3File.RenderNodeFormat.VERSION2)
			{
				Assert.Equal(new[] { "red", "blue" }, geos.Select(g => g.Key.Material.item_material.Name));
				Assert.All(geos[1].Value, v => Assert.Equal(1, v.Z, 2));
				// compact load for the GPU: one packed mesh per material under the shape's render node
				RenderTests.EnsureDevice();
				InstanceBase compact;
				DC3File.Load(file, out compact, false, DC3File.LoadFlags.LOADCOMPACTGPU);
				var parts = ((InstanceBaseWithRenderNode)compact).RenderNode.Children[0].Children[0].Children;
				Assert.Equal(new[] { "red", "blue" }, parts.Select(p => p.Material.Name));
				Assert.All(parts, p => Assert.Equal(1, p.Mesh.NumFaces));
				Assert.All(parts, p => Assert.Equal(RenderNode.CoordinateNormalization.BOUNDINGBOXMAXDIM, p.Normalization));
				var idVertices = DC3File.LoadIDVertexSets(file, Matrix.Identity).SelectMany(set => set.Vertices).ToList();
				foreach (var p in mesh.Positions)
					Assert.Contains(idVertices, v => (v - p).Length() < 0.01f);
			}
			else
				Assert.Equal("red", geos[0].Key.Material.item_material.Name);
			File.Delete(file);
		}

		static RenderNode Root(CPUMesh mesh, params ItemMaterial[] materials)
		{
			var root = new RenderNode();
			root.Children.Add(new RenderNode() { Material = materials[0], GroupOfMaterials = materials.ToList(), CPUMesh = mesh });
			return root;
		}

		[Fact]
		public void PackedNormalsReadBackAsWritten()
		{
			var mesh = new CPUMesh()
			{
				Positions = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
				Normals = Enumerable.Repeat(new Vector3(0.6f, 0, 0.8f), 3).ToArray(),
				Indices = new[] { 0, 1, 2 },
				FaceIDs = new[] { 5 }
			};
			string file = TempFile();
			DC3File.SaveRenderNode(file, DC3File.RenderNodeFormat.SEPARATEMATERIALS, Root(mesh, new ItemMaterial(false, "m")));
			InstanceBase loaded;
			Assert.True(DC3File.Load(file, out loaded, false));
			var geos = new List<KeyValuePair<InstanceNode, Vector3[]>>();
			Collect(loaded, Matrix.Identity, geos);
			Assert.All(geos[0].Key.geometry.normals, n => Assert.Equal(0.8f, n.Z, 2));
			File.Delete(file);
		}

		[Fact]
		public void AMaterialWhoseVerticesCarryNoTriangleLoads()
		{
			// the fourth vertex is in no triangle: it carries the blue material's id, while the triangle's first vertex is red
			var mesh = new CPUMesh()
			{
				Positions = new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 2, 0), new Vector3(9, 9, 9) },
				Normals = Enumerable.Repeat(new Vector3(0, 0, 1), 4).ToArray(),
				Indices = new[] { 0, 1, 2 },
				FaceIDs = new[] { 3 | 1 << SceneGraphConverter.PlaceToStoreMaterialsInFaceID }
			};
			string file = TempFile();
			DC3File.SaveRenderNode(file, DC3File.RenderNodeFormat.VERSION2, Root(mesh, new ItemMaterial(false, "red"), new ItemMaterial(false, "blue")));
			InstanceBase loaded;
			Assert.True(DC3File.Load(file, out loaded, false));
			RenderTests.EnsureDevice();
			Assert.True(DC3File.Load(file, out loaded, false, DC3File.LoadFlags.LOADCOMPACTGPU));
			File.Delete(file);
		}

		[Fact]
		public void GeometryWithTextureIndicesKeepsItsCreaseAngle()
		{
			var geo = new ItemGeometry()
			{
				vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
				faces = new[] { 0, 1, 2 },
				tex_vertices = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) },
				tex_coord_index = new[] { 0, 1, 2 },
				creaseAngle = 20
			};
			var sw = new StringWriter();
			using (var bw = new DC3File.BinWriters(false))
			using (var xw = XmlWriter.Create(sw))
				DC3File.WriteGeometry(xw, bw, geo);
			Assert.Contains("creaseangle=\"20\"", sw.ToString());
		}

		static void Collect(InstanceBase ib, Matrix parent, List<KeyValuePair<InstanceNode, Vector3[]>> dest)
		{
			Matrix m = ib.transform * parent;
			var n = ib as InstanceNode;
			if (n != null && n.geometry != null)
				dest.Add(new KeyValuePair<InstanceNode, Vector3[]>(n, n.geometry.vertices.Select(v => Vector3.TransformCoordinate(v, m)).ToArray()));
			foreach (var c in ib.Children) Collect(c, m, dest);
		}
	}
}
