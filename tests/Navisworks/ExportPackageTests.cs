using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Calbedex.Shared.Geometry3D;
using NavisworksPlugin;
using NavisworksPlugin.CADService;
using Xunit;

namespace Tests.Navisworks
{
    public class ExportPackageTests
    {
        [Fact]
        public void CreateManifestAndSaveZipTheContentButNotThePayload()
        {
            using (var files = new Export.DbeFileCreator())
            {
                files.DisplayName = "house\u001Fa.ifc";
                files.ExportID = "ext-1";
                files.Project2Dbe = new Double3(1, 2, 3);
                files.Project2SharedOrigin = new Double3(0, 10, 0);
                files.Project2SharedRotation = Math.PI / 2;
                files.Levels = new List<LevelInfo> { new LevelInfo { Name = "Level 1", ExternalID = "l1", Elevation = 12.5, Has3D = true } };
                foreach (var f in new[] { "model.dc3", "properties.xml", "rooms.xml", "appmeta.xml" })
                    File.WriteAllText(Path.Combine(files.ContentPath, f), f);
                var dc3 = new DbeDc3File("model.dc3", 2, 4, 0.0, "<boundingbox center=\"0 0 0\" size=\"1 1 1\" rotation=\"0\"/>") { IsPayload = true, BoxMetaDataPath = "appmeta.xml" };
                files.content.Add(new DbeDependencyFile("appmeta.xml"));
                files.content.Add(dc3);
                files.content.Add(new Export.DbePropertiesReference("properties.xml"));
                files.content.Add(new DbeRoomFile("rooms.xml", 3));

                files.CreateManifest("Navisworks 2020");
                files.Save();

                var root = XDocument.Load(Path.Combine(files.ContentPath, "manifest.xml")).Root;
                Assert.Equal("house a.ifc", (string)root.Attribute("displayname"));
                Assert.Equal("1.570796", (string)root.Attribute("rotation"));
                Assert.Equal("2.5", (string)root.Element("level").Attribute("elevation"));
                Assert.Equal(Export.PluginVersion, (string)root.Element("navisworks").Attribute("plugin"));
                Assert.Equal(new[] { "dependency", "dc3", "propertiesreference", "roomsreference" }, root.Elements().Skip(2).Select(e => e.Name.LocalName));
                Assert.Equal("4", (string)root.Element("dc3").Attribute("faces"));
                Assert.NotNull(root.Element("dc3").Element("boundingbox"));
                using (var zip = ZipFile.OpenRead(files.ZipFile))
                    Assert.Equal(new[] { "appmeta.xml", "manifest.xml", "properties.xml", "rooms.xml" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                Assert.Throws<Exception>(() => new Export.DbeFileCreator(files.ContentPath));
            }
        }
    }
}
