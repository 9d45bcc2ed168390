/*
 * Plain data classes exchanged with the CAD service through CADClient. AppAABB, LevelInfo,
 * FragmentInfo and DrawingInfo are sent as arguments; the others are read back from a response's
 * "Value". None holds logic; each is a set of public get/set properties. DrawingExportSettings,
 * DrawingModelData, LevelMapping and UploadResult are built from the smaller classes. Members
 * marked DataMember(IsRequired = false) are declared optional in the serialized form.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace NavisworksPlugin.CADService
{
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class AppAABB
	{
		public double XMin { get; set; }
		public double XMax { get; set; }
		public double YMin { get; set; }
		public double YMax { get; set; }
		public double ZMin { get; set; }
		public double ZMax { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class BuildingModelSelection
	{
		public string BuildingModelExternalId { get; set; }
		public bool ShowMsgBox { get; set; }
		public string DisplayMessage { get; set; }
		public string Title { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class BuildingStatus
	{
		public string Name { get; set; }
		public BuildingStatusEnum Status { get; set; }
		public string StatusDetail { get; set; }
		public bool PropertiesReady { get; set; }
		public int SiteRightsID { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class DrawingExportSettings
	{
		public ViewBuildingModel BuildingModel { get; set; }
		public List<ViewFragment> Sheets { get; set; }
		public List<ViewFragment> Views { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class UploadResultDrawingInfo
	{
		public string ExternalID { get; set; }
		public int ID { get; set; }
	}



	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class DrawingInfo
	{
		public string ExternalID { get; set; }
		public string LevelExternalID { get; set; }
		public string Name { get; set; }
		public string DrawingNumber { get; set; }
		public bool Mapped { get; set; }
		public Nullable<double> OriginalElevation { get; set; }
		public DrawingInfoVec3 Origin { get; set; }
		public DrawingInfoVec3 UVec { get; set; }
		public DrawingInfoVec3 VVec { get; set; }
		public string Discipline { get; set; }
		public string SubDiscipline { get; set; }
		public DrawingTypeEnum Type { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class DrawingModelData
	{
		public ViewBuildingModel BuildingModel { get; set; }
		public string FragmentExternalID { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ResponseLevelsElevationMapping
	{
		public double Elevation { get; set; }
		public string ExternalID { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ExportSettings
	{
		public int SelectedSiteID { get; set; }
		public int SelectedBuildingID { get; set; }
		public string SelectedBuildingName { get; set; }
		public int SelectedModelID { get; set; }
		public string SelectedModelName { get; set; }
		public string ModelConflictMessage { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class FragmentInfo
	{
		public string FileID { get; set; }
		public Byte[] FileData { get; set; }
		public string GeometrySelection { get; set; }
		public string BoundingVolume { get; set; }
		public int RoomCount { get; set; }
		public int PolygonCount { get; set; }
		public bool IsMainFile { get; set; }

		/// <summary>
		/// PayloadGuid and Drawing are the only optional members here.
		/// </summary>
		[DataMember(IsRequired = false)]
		public string PayloadGuid { get; set; }
		[DataMember(IsRequired = false)]
		public DrawingInfo Drawing { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class LevelInfo
	{
		public string ExternalID { get; set; }
		public string Name { get; set; }
		public double Elevation { get; set; }
		public bool Has3D { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class LevelMapping
	{
		public List<ViewLevel> Levels { get; set; }
		public List<ResponseLevelsElevationMapping> ElevationMappings { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class SiteRestrictions
	{
		public int MaxBuildingPolygons { get; set; }
		public int UsedBuildingPolygons { get; set; }
		public int MaxDrawings { get; set; }
		public int UsedDrawings { get; set; }
		public bool HasElements { get; set; }
		public bool Surroundings { get; set; }
		[DataMember(IsRequired = false)]
		public bool LevelsAllowed { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class UploadResult
	{
		public int BuildingModelBaseID { get; set; }
		public int BuildingModelID { get; set; }
		public List<UploadResultDrawingInfo> Drawings { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class DrawingInfoVec3
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ViewBuilding
	{
		public int BuildingID { get; set; }
		public int BaseID { get; set; }
		public string Name { get; set; }
		public string CachePath { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ViewBuildingModel
	{
		public int ID { get; set; }
		public int BuildingID { get; set; }
		public string Name { get; set; }
		public string ExternalID { get; set; }
		public bool Surroundings { get; set; }
		[DataMember(IsRequired = false)]
		public string FileName { get; set; }
		[DataMember(IsRequired = false)]
		public Nullable<DateTime> UploadedDate { get; set; }
		public ViewFragment MainUpload { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ViewCaptureGroup
	{
		public int ID { get; set; }
		public string Name { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ViewFragment
	{
		public string FileName { get; set; }
		public string ExternalID { get; set; }
		public string GeometrySelection { get; set; }
		public string BoundingVolume { get; set; }
		public DateTime UploadedDate { get; set; }
		public bool IsMainFile { get; set; }
		public string PackagePath { get; set; }
		public string SheetName { get; set; }
		public string DrawingExternalID { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ViewLevel
	{
		public string Name { get; set; }
		public string ExternalID { get; set; }
		/// <summary>
		/// Nullable here, whereas LevelInfo.Elevation, which is sent to the service, is a plain
		/// double.
		/// </summary>
		public Nullable<double> Elevation { get; set; }
	}


	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public class ViewSite
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public List<ViewSiteApplicationTypeEnum> Applications { get; set; }
		public int AdminSiteRightsID { get; set; }
		[DataMember(IsRequired = false)]
		public string ProxyUrl { get; set; }
	}
}
