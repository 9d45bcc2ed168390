/*
 * Wraps the remote CAD service as typed calls. Each public method starts a command through
 * NewCommand, which adds the stored auth string, program value and version to it. The method then
 * chains its own named arguments and sends the command with the inherited SendCommandXml. Methods
 * that return data read the "Value" entry under "Response" from the reply through the inherited
 * serializer and cast it to the expected type; the void methods ignore the reply. No state changes
 * between calls, so the calls need no fixed order.
 */
using CalbedexShared.RPC;
using System;
using System.Collections.Generic;

namespace NavisworksPlugin.CADService
{
	public class CADClient : BaseClient
	{
		/// <summary>
		/// Set once in the constructor and sent as the "auth" argument of every command built by
		/// NewCommand.
		/// </summary>
		protected string _auth;
		protected CADServiceCommandsCADProgramEnum _program;
		/// <summary>
		/// Handed to every CommandBuilder. It is protected and not readonly, so a subclass that
		/// changes it affects every command built afterwards.
		/// </summary>
		protected int _version = 1;
		public CADClient(string auth, CADServiceCommandsCADProgramEnum program, string serviceurl) : base(serviceurl)
		{
			this._auth = auth;
			this._program = program;
		}
		/// <summary>
		/// Every public method starts here, so auth and program are always the first two arguments,
		/// ahead of the call-specific ones that callers chain onto the returned builder.
		/// </summary>
		protected CommandBuilder NewCommand(string name)
		{
			var builder = new CommandBuilder(name, this._version);

			builder.AddArgumentSimple("auth", this._auth);
			builder.AddArgument("program", this._program);
			return builder;
		}
		public void CaptureElementUpload(string payloadGuid, int groupID, string dataDescriptor, CaptureElementTypeEnum fileType, DateTime recordingTime, NavisworksPlugin.CADService.AppAABB aabb)
		{
			// Fire-and-forget: the reply from SendCommandXml is discarded, so this call has no
			// result for the caller to check.
			this.SendCommandXml(this.NewCommand("CaptureElementUpload").AddArgumentSimple("payloadGuid", payloadGuid).AddArgumentSimple("groupID", groupID).AddArgumentSimple("dataDescriptor", dataDescriptor).AddArgument("fileType", fileType).AddArgument("recordingTime", recordingTime).AddArgument("aabb", aabb));
		}
		public NavisworksPlugin.CADService.ViewCaptureGroup CaptureGroupAdd(int siteId, string name)
		{
			var root = this.SendCommandXml(this.NewCommand("CaptureGroupAdd").AddArgumentSimple("siteId", siteId).AddArgumentSimple("name", name));
			// Same read pattern as the other returning methods: take "Value" under "Response" from
			// the reply XML, passing Serializer.GetDBNull() as the extra argument. The direct cast
			// throws InvalidCastException if the object returned is of another type.
			return (NavisworksPlugin.CADService.ViewCaptureGroup)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.ViewCaptureGroup), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public List<NavisworksPlugin.CADService.ViewCaptureGroup> CaptureGroupGetForSite(int siteId)
		{
			var root = this.SendCommandXml(this.NewCommand("CaptureGroupGetForSite").AddArgumentSimple("siteId", siteId));
			return (List<NavisworksPlugin.CADService.ViewCaptureGroup>)this.serializer.GetValue(typeof(List<NavisworksPlugin.CADService.ViewCaptureGroup>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		/// <summary>
		/// The requested slot count is sent as a plain argument and the reply is read as a list of
		/// strings.
		/// </summary>
		public List<string> CreateUploadSlots(int slots, int siteID)
		{
			var root = this.SendCommandXml(this.NewCommand("CreateUploadSlots").AddArgumentSimple("slots", slots).AddArgumentSimple("siteID", siteID));
			return (List<string>)this.serializer.GetValue(typeof(List<string>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public List<NavisworksPlugin.CADService.ViewBuildingModel> GetBuildingModels(int buildingId)
		{
			var root = this.SendCommandXml(this.NewCommand("GetBuildingModels").AddArgumentSimple("buildingId", buildingId));
			return (List<NavisworksPlugin.CADService.ViewBuildingModel>)this.serializer.GetValue(typeof(List<NavisworksPlugin.CADService.ViewBuildingModel>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.BuildingStatus GetBuildingStatus(int buildingId)
		{
			var root = this.SendCommandXml(this.NewCommand("GetBuildingStatus").AddArgumentSimple("buildingId", buildingId));
			return (NavisworksPlugin.CADService.BuildingStatus)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.BuildingStatus), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.DrawingExportSettings GetDrawingExportSettings(int buildingId, int? buildingModelId)
		{
			// In this class, plain ints, strings and bools go through AddArgumentSimple, while
			// enums, nullable ids, DateTime, lists and objects go through AddArgument. A null
			// buildingModelId therefore takes the AddArgument path.
			var root = this.SendCommandXml(this.NewCommand("GetDrawingExportSettings").AddArgumentSimple("buildingId", buildingId).AddArgument("buildingModelId", buildingModelId));
			return (NavisworksPlugin.CADService.DrawingExportSettings)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.DrawingExportSettings), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.ExportSettings GetExportSettings(int siteId, string documentEpisodeID, string filename, int buildingModelId)
		{
			// Unlike the GetDrawingExportSettings, GetLevels and GetSiteRestrictions calls,
			// buildingModelId is a non-nullable int here and is added with AddArgumentSimple.
			var root = this.SendCommandXml(this.NewCommand("GetExportSettings").AddArgumentSimple("siteId", siteId).AddArgumentSimple("documentEpisodeID", documentEpisodeID).AddArgumentSimple("filename", filename).AddArgumentSimple("buildingModelId", buildingModelId));
			return (NavisworksPlugin.CADService.ExportSettings)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.ExportSettings), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.LevelMapping GetLevels(int buildingId, int? buildingModelId)
		{
			var root = this.SendCommandXml(this.NewCommand("GetLevels").AddArgumentSimple("buildingId", buildingId).AddArgument("buildingModelId", buildingModelId));
			return (NavisworksPlugin.CADService.LevelMapping)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.LevelMapping), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.DrawingModelData GetModelFromDrawing(int siteId, string drawingExternalId)
		{
			var root = this.SendCommandXml(this.NewCommand("GetModelFromDrawing").AddArgumentSimple("siteId", siteId).AddArgumentSimple("drawingExternalId", drawingExternalId));
			return (NavisworksPlugin.CADService.DrawingModelData)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.DrawingModelData), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public List<NavisworksPlugin.CADService.ViewBuilding> GetSiteBuildings(int siteId)
		{
			var root = this.SendCommandXml(this.NewCommand("GetSiteBuildings").AddArgumentSimple("siteId", siteId));
			return (List<NavisworksPlugin.CADService.ViewBuilding>)this.serializer.GetValue(typeof(List<NavisworksPlugin.CADService.ViewBuilding>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.SiteRestrictions GetSiteRestrictions(int buildingId, int? buildingmodelid)
		{
			// The argument key is spelled "buildingmodelid" in lower case, unlike the
			// "buildingModelId" key used by the other calls. Keys are sent exactly as written.
			var root = this.SendCommandXml(this.NewCommand("GetSiteRestrictions").AddArgumentSimple("buildingId", buildingId).AddArgument("buildingmodelid", buildingmodelid));
			return (NavisworksPlugin.CADService.SiteRestrictions)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.SiteRestrictions), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public List<NavisworksPlugin.CADService.ViewSite> GetUserSites()
		{
			// Carries no arguments beyond the common auth and program ones added by NewCommand.
			var root = this.SendCommandXml(this.NewCommand("GetUserSites"));
			return (List<NavisworksPlugin.CADService.ViewSite>)this.serializer.GetValue(typeof(List<NavisworksPlugin.CADService.ViewSite>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public void LogError(string msg)
		{
			// LogError and LogFW differ only in the command name; both send one "msg" string and
			// discard the reply.
			this.SendCommandXml(this.NewCommand("LogError").AddArgumentSimple("msg", msg));
		}
		public void LogFW(string msg)
		{
			this.SendCommandXml(this.NewCommand("LogFW").AddArgumentSimple("msg", msg));
		}
		public NavisworksPlugin.CADService.UploadResult Upload(List<NavisworksPlugin.CADService.LevelInfo> levels, List<NavisworksPlugin.CADService.FragmentInfo> fragments, List<string> deletedFragments, int buildingID, int? buildingModelID, bool surroundings, string modelName, string originalFileName, string externalID, string proxyUrl)
		{
			// Sends the whole level and fragment lists in one command, including each
			// FragmentInfo.FileData byte array, so the command's size grows with the uploaded
			// files.
			var root = this.SendCommandXml(this.NewCommand("Upload").AddArgument("levels", levels).AddArgument("fragments", fragments).AddArgument("deletedFragments", deletedFragments).AddArgumentSimple("buildingID", buildingID).AddArgument("buildingModelID", buildingModelID).AddArgumentSimple("surroundings", surroundings).AddArgumentSimple("modelName", modelName).AddArgumentSimple("originalFileName", originalFileName).AddArgumentSimple("externalID", externalID).AddArgumentSimple("proxyUrl", proxyUrl));
			return (NavisworksPlugin.CADService.UploadResult)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.UploadResult), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.UploadResult Upload2(List<NavisworksPlugin.CADService.LevelInfo> levels, List<NavisworksPlugin.CADService.FragmentInfo> fragments, List<string> deletedFragments, int buildingID, int? buildingModelID, bool surroundings, string modelName, string originalFileName, string externalID)
		{
			// Same arguments and result as Upload, except that no "proxyUrl" argument is sent.
			var root = this.SendCommandXml(this.NewCommand("Upload2").AddArgument("levels", levels).AddArgument("fragments", fragments).AddArgument("deletedFragments", deletedFragments).AddArgumentSimple("buildingID", buildingID).AddArgument("buildingModelID", buildingModelID).AddArgumentSimple("surroundings", surroundings).AddArgumentSimple("modelName", modelName).AddArgumentSimple("originalFileName", originalFileName).AddArgumentSimple("externalID", externalID));
			return (NavisworksPlugin.CADService.UploadResult)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.UploadResult), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public NavisworksPlugin.CADService.BuildingModelSelection ValidateBuildingModelSelection(int siteId, int buildingId, int? buildingModelId, string revitFileId, string filename)
		{
			var root = this.SendCommandXml(this.NewCommand("ValidateBuildingModelSelection").AddArgumentSimple("siteId", siteId).AddArgumentSimple("buildingId", buildingId).AddArgument("buildingModelId", buildingModelId).AddArgumentSimple("revitFileId", revitFileId).AddArgumentSimple("filename", filename));
			return (NavisworksPlugin.CADService.BuildingModelSelection)this.serializer.GetValue(typeof(NavisworksPlugin.CADService.BuildingModelSelection), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
		public void ValidateUser()
		{
			// Has no return value; the only thing this method does is send the command.
			this.SendCommandXml(this.NewCommand("ValidateUser"));
		}
		public bool ValidateVersion(string clientversion)
		{
			var root = this.SendCommandXml(this.NewCommand("ValidateVersion").AddArgumentSimple("clientversion", clientversion));
			// The result is unboxed straight to bool, so the value read from the reply must be a
			// boxed bool; null throws NullReferenceException and other types throw
			// InvalidCastException.
			return (bool)this.serializer.GetValue(typeof(bool), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
		}
	}
}
