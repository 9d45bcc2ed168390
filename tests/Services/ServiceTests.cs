using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CalbedexServer;
using CalbedexShared.RPC;
using NavisworksPlugin;
using NavisworksPlugin.Box;
using NavisworksPlugin.CADService;
using Xunit;

namespace Tests.Services
{
	public class ServiceTests : IDisposable
	{
		const string Auth = "anna-token";
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly int port = FreePort();
		readonly Server server;
		readonly string cadUrl, binUrl, boxUrl;

		public ServiceTests()
		{
			server = new Server(port, folder);
			cadUrl = "http://127.0.0.1:" + port + "/service/CAD.aspx";
			binUrl = cadUrl.Substring(0, cadUrl.LastIndexOf("/")) + "/binaryupload.aspx";
			boxUrl = "http://127.0.0.1:" + port + "/service/EntryPoints/BoxCAD/BoxCADService.aspx";
		}

		public void Dispose()
		{
			server.Dispose();
			Directory.Delete(folder, true);
		}

		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static FragmentInfo Fragment(string fileId, int polygons, string payload) => new FragmentInfo
		{
			FileID = fileId, FileData = new byte[] { 80, 75, 5, 6 }, PolygonCount = polygons, RoomCount = 2, IsMainFile = true, PayloadGuid = payload, BoundingVolume = "0 0 0 1 1 1"
		};

		[Fact]
		public void ArraysOfValuesAreReadBackAsArrays()
		{
			var serializer = new Calbedex.Shared.Xml.Serializer();
			Assert.Equal(new[] { 1, 2, 3 }, (int[])serializer.Deserialize(typeof(int[]), serializer.Serialize(new[] { 1, 2, 3 }, "Value")));
		}

		[Fact]
		public void ExportSequenceUploadsModelThatServerKeeps()
		{
			Assert.True(new NavisworksClient("", cadUrl).ValidateVersion("1.2.2"));
			var nwc = new NavisworksClient(Auth, cadUrl);
			var sites = nwc.GetUserSites();
			Assert.Equal(new[] { 1, 2 }, sites.Select(s => s.ID));
			Assert.Contains(ViewSiteApplicationTypeEnum.CalbedexQA, sites[0].Applications);
			var building = nwc.GetSiteBuildings(1).Single(b => b.Name == "Block A");
			var structure = nwc.GetBuildingModels(building.BuildingID).Single();
			Assert.Equal("7a0b6c1e-2f43-4d5a-9e8b-1c2d3e4f5a6b", structure.MainUpload.ExternalID);
			Assert.Equal(120000, nwc.GetSiteRestrictions(building.BuildingID, null).UsedBuildingPolygons);
			string doc = Guid.NewGuid().ToString();
			Assert.False(nwc.ValidateBuildingModelSelection(1, building.BuildingID, 0, doc, "roof.nwd").ShowMsgBox);

			nwc.ValidateUser();
			string slot = nwc.CreateUploadSlots(1, 1).Single();
			var bin = new ExtendedBinaryUploadClient(binUrl);
			bin.UploadPart(new byte[] { 6, 7, 8, 9 }, "model.dc3", slot, 6, 10);
			bin.UploadPart(new byte[] { 0, 1, 2, 3, 4, 5 }, "model.dc3", slot, 0, 10);
			var levels = new List<LevelInfo> { new LevelInfo { ExternalID = "lvl-roof", Name = "Roof", Elevation = 7.25, Has3D = true } };
			var result = nwc.Upload(levels, new List<FragmentInfo> { Fragment(doc, 5000, slot) }, new List<string>(), building.BuildingID, 0, false, "Roof", "roof.nwd", "ext-roof", null);

			var roof = nwc.GetBuildingModels(building.BuildingID).Single(m => m.ID == result.BuildingModelID);
			Assert.Equal(new object[] { "Roof", "ext-roof", doc }, new object[] { roof.Name, roof.ExternalID, roof.MainUpload.ExternalID });
			Assert.Empty(result.Drawings);
			Assert.Contains(nwc.GetLevels(building.BuildingID, null).Levels, l => l.Name == "Roof" && l.Elevation == 7.25);
			Assert.Equal(roof.ID, nwc.GetExportSettings(0, doc, "roof.nwd", 0).SelectedModelID);
			Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), File.ReadAllBytes(Path.Combine(folder, "uploads", slot, "model.dc3")));
			Assert.Equal(new byte[] { 80, 75, 5, 6 }, File.ReadAllBytes(Path.Combine(folder, roof.MainUpload.PackagePath)));
		}

		[Fact]
		public void PointCloudGoesIntoNewCaptureGroup()
		{
			var nwc = new NavisworksClient(Auth, cadUrl);
			string slot = nwc.CreateUploadSlots(1, 2).Single();
			new ExtendedBinaryUploadClient(binUrl).Upload(new byte[] { 1, 2, 3 }, "scan.xyz", slot);
			var group = nwc.CaptureGroupAdd(2, "Scans");
			Assert.Equal("Scans", nwc.CaptureGroupGetForSite(2).Single(g => g.ID == group.ID).Name);
			nwc.CaptureElementUpload(slot, group.ID, "<descriptor filetype=\"xyz\" />", CaptureElementTypeEnum.Pointcloud, DateTime.Now, null);

			var element = server.Data.Descendants("CaptureElement").Single();
			Assert.Equal(new[] { "Scans", "Pointcloud", "<descriptor filetype=\"xyz\" />" }, new[] { (string)element.Parent.Attribute("name"), (string)element.Attribute("type"), element.Value });
		}

		[Fact]
		public void BoxServiceGivesSettingsUploadDataChecksAndProjects()
		{
			var settings = new BoxService(Auth, 0, boxUrl).GetSettingsFromSiteRightID(11, 100);
			Assert.Equal(500, settings.ProjectID);
			Assert.Equal(new[] { ".nwd", ".dc3" }, settings.AllowedModelExtension);
			var box = new BoxService(Auth, settings.ProjectID, boxUrl);
			var data = box.GetUploadData2(new List<KeyValueStringString> { new KeyValueStringString { Key = "d1", Value = "Plan" } }, true, "Roof", 100, 110);
			Assert.Equal(new[] { "Roof.nwd", "Plan.pdf" }, data.Files.Select(f => f.Name));
			Assert.Equal("ext-structure", data.Files[0].ExternalID);
			Assert.Empty(box.ValidateFiles(data.Files, new List<string>()));

			box.BoxCADErrorReport(new BoxCADErrorLogEntry { ExceptionMessage = "boom", IsCritical = true });
			Assert.Equal("boom", (string)server.Data.Element("ErrorReport").Element("ExceptionMessage"));
			var user = new CalbedexID.ClientLib.UserService.BackendServiceClient(null).GetUserFromAuth(Auth).User;
			var initial = new BoxService(Auth, 0, boxUrl).GetBoxCommentInitialProjects(user.Guid);
			Assert.Equal(new int?[] { 500, 11, 1 }, new[] { initial.ProjectID, initial.SiteRightID, initial.SiteID });
			Assert.Equal("Harbour Office", box.GetBoxCommentProject(500).ProjectName);
		}

		[Fact]
		public void RefusedCallsRaiseTheExceptionsTheExportCatches()
		{
			var nwc = new NavisworksClient(Auth, cadUrl);
			Assert.Throws<NavisworksClient.UnknownAuthenticationException>(() => new NavisworksClient("nobody", cadUrl).ValidateUser());
			Assert.Throws<NavisworksClient.InvalidInputException>(() => nwc.CreateUploadSlots(1, 99));
			Assert.Throws<NavisworksClient.InvalidUserInputException>(() => nwc.Upload(new List<LevelInfo>(), new List<FragmentInfo> { Fragment("f", 400000, null) }, new List<string>(), 10, null, false, "M", "m.nwd", "e", null));
			Assert.Throws<ExtendedBinaryUploadClient.InvalidInputException>(() => new ExtendedBinaryUploadClient(binUrl).Upload(new byte[1], "a.dc3", "no-such-slot"));
			Assert.Throws<BoxService.InvalidUserInputException>(() => new BoxService(Auth, 0, boxUrl).GetBoxCommentProject(999));
			var refused = Assert.Throws<BaseClient.ServerException>(() => new BoxService("nobody", 500, boxUrl).GetBoxCommentProject(500));
			Assert.Equal(BaseClient.ResultUnknownAuthentication, refused.ResultCode);
			Assert.Throws<BaseClient.ProtocolException>(() => new NavisworksClient(Auth, "http://127.0.0.1:" + port + "/other.aspx").ValidateUser());
			Assert.Throws<BaseClient.NetworkException>(() => new NavisworksClient(Auth, "http://127.0.0.1:" + FreePort() + "/CAD.aspx").ValidateUser());
		}
	}
}
