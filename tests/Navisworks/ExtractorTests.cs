using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using NavisworksPlugin;
using VConfig.Graphics3D;
using Xunit;

namespace Tests.Navisworks
{
    public class ExtractorTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Document doc = new Document { Units = Units.Meters };

        public ExtractorTests()
        {
            Directory.CreateDirectory(dir);
            Application.ActiveDocument = doc;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static Point3D P(double x, double y, double z) => new Point3D(x, y, z);

        /// <summary>A horizontal w x d rectangle at height z, two triangles facing up.</summary>
        static void Floor(ModelGeometry g, double w, double d, double z)
        {
            g.AddTriangle(P(0, 0, z), P(w, 0, z), P(w, d, z));
            g.AddTriangle(P(0, 0, z), P(w, d, z), P(0, d, z));
        }

        static ModelItem Element(ModelItem parent, string name, string category, Color color, double z)
        {
            var item = parent.AddChild(name, "Solid");
            item.InstanceGuid = Guid.NewGuid();
            item.AddCategory("LcRevitData_Element", "Element").Add("lcldrevit_category", "Category", VariantData.FromDisplayString(category))
                .Add("lcldrevit_length", "Length", VariantData.FromDoubleLength(2.5));
            item.Geometry = new ModelGeometry { ActiveColor = color };
            Floor(item.Geometry, 2, 1, z);
            return item;
        }

        [Fact]
        public void WriteModelWritesDc3WithTheDocumentsTrianglesAndColours_AndWritePropertiesItsElements()
        {
            var model = doc.AddModel("house.ifc");
            var wall = Element(model.RootItem, "Wall 1", "Walls", new Color(1, 0, 0), 0);
            Element(model.RootItem, "Slab 1", "Floors", new Color(0, 0, 1), 3);
            var copy = Element(model.RootItem, "Wall 2", "Walls", new Color(1, 0, 0), 0);
            copy.InstanceHashCode = wall.InstanceHashCode;
            copy.Geometry.ActiveTransform = new Transform3D(new Matrix3(1, 0, 0, 0, 1, 0, 0, 0, 1), new Vector3D(0, 0, 10));
            Element(model.RootItem, "Hidden", "Walls", new Color(1, 0, 0), 6).IsHidden = true;

            var extractor = new Extractor();
            var progress = Application.BeginProgress("test");
            extractor.WriteModel(model, Path.Combine(dir, "model"), out string bv, out string globalbv,
                new Calbedex.Shared.Geometry3D.Double3(0, 0, 0), 1.0, 0.0005, FileType.ifc, ref progress);

            Assert.Equal(6, extractor.triangles);
            Assert.Equal(3, extractor.elementCount);
            Assert.StartsWith("<boundingbox", bv);
            Assert.True(VConfigData.FileFormats.DC3File.Load(Path.Combine(dir, "model.dc3"), out var root, false));
            var shapes = root.Children.Cast<InstanceNode>().OrderBy(s => s.Name).ToList();
            Assert.Equal(new[] { "0000ffff", "ff0000ff" }, shapes.Select(s => s.Name));
            Assert.Equal(255, shapes[0].Material.item_material.Diffuse.B);
            Assert.Equal(255, shapes[1].Material.item_material.Diffuse.R);
            Assert.Equal(new[] { 6, 12 }, shapes.Select(s => s.geometry.faces.Length));
            Assert.Equal(3f, shapes[0].geometry.vertices.Max(v => v.Y), 3);
            Assert.Equal(10f, shapes[1].geometry.vertices.Max(v => v.Y), 3);

            extractor.WriteProperties(dir);
            var props = XDocument.Load(Path.Combine(dir, "properties.xml")).Root;
            var elements = props.Element("elements").Elements("e").ToList();
            Assert.Equal(new[] { "Wall 1", "Slab 1", "Wall 2" }, elements.Select(e => (string)e.Attribute("n")));
            var categories = props.Element("enums").Elements("enum").Single(e => (string)e.Attribute("name") == "category").Elements("e");
            Assert.Equal("Floors", categories.Single(c => (string)c.Attribute("id") == (string)elements[1].Attribute("cat")).Attribute("n").Value);
            var length = elements[0].Elements("p").Single(p => (string)p.Attribute("n") == "Length");
            Assert.Equal("2.5", (string)length.Attribute("v"));
            Assert.NotNull(length.Attribute("dut"));
        }

        [Fact]
        public void AModelWithoutGuidsIsOneElementNamedAfterItsFile()
        {
            var model = doc.AddModel("site.dwg");
            var item = model.RootItem.AddChild("Layer 0", "Layer").AddChild("Line", "Polyline");
            item.Geometry = new ModelGeometry();
            Floor(item.Geometry, 1, 1, 0);

            var extractor = new Extractor();
            var progress = Application.BeginProgress("test");
            extractor.WriteModel(model, Path.Combine(dir, "model"), out string bv, out string globalbv,
                new Calbedex.Shared.Geometry3D.Double3(0, 0, 0), 1.0, 0.0005, FileType.none, ref progress);
            extractor.WriteProperties(dir);

            var props = XDocument.Load(Path.Combine(dir, "properties.xml")).Root;
            Assert.Equal("site.dwg", (string)props.Element("elements").Elements("e").Single().Attribute("n"));
            Assert.Equal("File", (string)props.Element("enums").Elements("enum").ElementAt(1).Element("e").Attribute("n"));
            Assert.True(VConfigData.FileFormats.DC3File.Load(Path.Combine(dir, "model.dc3"), out var root, false));
            Assert.Equal(new[] { 1, 1 }, ((InstanceNode)root.Children.Single()).geometry.faceids);
        }

        [Fact]
        public void WriteRoomsWritesTheFloorOfAnIfcModelsSpaces()
        {
            var model = doc.AddModel("house.ifc");
            var room = model.RootItem.AddChild("Kitchen", "IFCSPACE");
            room.InstanceGuid = Guid.NewGuid();
            room.AddCategory("LcIFCProperty", "Element").Add("Number", "Number", VariantData.FromDisplayString("1.01"));
            room.Geometry = new ModelGeometry { IsSolid = false };
            Floor(room.Geometry, 4, 5, 0);
            Floor(room.Geometry, 4, 5, 3);
            model.RootItem.AddChild("Wall", "Solid").Geometry = new ModelGeometry();

            var extractor = new Extractor();
            extractor.WriteRooms(model, FileType.ifc, dir, 1.0, new Calbedex.Shared.Geometry3D.Double3(0, 0, 0), 0.0005);

            Assert.Equal(1, extractor.roomCount);
            var r = XDocument.Load(Path.Combine(dir, "rooms.xml")).Root.Element("Room");
            Assert.Equal("Kitchen", (string)r.Attribute("Name"));
            Assert.Equal("1.01", (string)r.Attribute("Number"));
            Assert.Equal(20.0, (double)r.Attribute("Area"), 3);
            Assert.Equal("0.000", (string)r.Attribute("MinElevation"));
            Assert.Equal("3.000", (string)r.Attribute("MaxElevation"));
            Assert.Equal(6, r.Element("Triangles").Attribute("Coords").Value.Split(' ').Length);

            string other = Directory.CreateDirectory(Path.Combine(dir, "dgn")).FullName;
            new Extractor().WriteRooms(model, FileType.dgn, other, 1.0, new Calbedex.Shared.Geometry3D.Double3(0, 0, 0), 0.0005);
            Assert.False(File.Exists(Path.Combine(other, "rooms.xml")));
        }

        [Fact]
        public void WritePointCloudWritesTheScaledPointsWithColours()
        {
            doc.Units = Units.Millimeters;
            var model = doc.AddModel("scan.nwc");
            var cloud = model.RootItem.AddChild("Scan", "Point cloud");
            cloud.Geometry = new ModelGeometry();
            cloud.Geometry.AddPoint(P(1000, 2000, 3000), new Color(1, 0.5, 0));
            cloud.Geometry.AddPoint(P(1500, 0, 0), new Color(0, 0, 1));
            model.RootItem.AddChild("Mesh", "Solid").Geometry = new ModelGeometry();
            Floor(model.RootItem.Children.Last().Geometry, 1, 1, 0);

            var extractor = new Extractor { exportFormat = Extractor.Format.XYZ };
            var progress = Application.BeginProgress("test");
            extractor.WritePointCloud(model, Path.Combine(dir, "scan"), Utils.GetScale(doc.Units), FileType.none, ref progress);

            Assert.Equal(2, extractor.vertexCountPC);
            Assert.Equal(new[] { "1 2 3 255 127 0", "1.5 0 0 0 0 255" }, File.ReadAllLines(Path.Combine(dir, "scan.xyz")));
        }
    }
}
