/*
 * Numeric codes for building status, CAD program, capture elements, drawing types and site
 * application types; the enums carry no logic.
 */
using System.Reflection;

namespace NavisworksPlugin.CADService
{
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum BuildingStatusEnum
	{
		/// <summary>
		/// InvalidValue is 0, so an unset BuildingStatusEnum reads as InvalidValue.
		/// </summary>
		InvalidValue = 0,
		Empty = 1,
		ProcessingModels = 2,
		ProcessingPreview = 3,
		AwaitingAcceptance = 4,
		ProcessingFull = 5,
		Failed = 6,
		Ready = 7
	}
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum CADServiceCommandsCADProgramEnum
	{
		Revit = 1,
		ArchiCAD = 2,
		Navisworks = 3
	}
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum CaptureElementBaseStatusEnum
	{
		Invalid = 0,
		New = 1,
		Completed = 2,
		Failed = 3
	}
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum CaptureElementTypeEnum
	{
		Invalid = 0,
		Pointcloud = 1,
		Image360 = 2,
		Image2D = 3
	}
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum DrawingTypeEnum
	{
		/// <summary>
		/// Drawing is 0, so an unset DrawingTypeEnum reads as Drawing.
		/// </summary>
		Drawing = 0,
		FloorPlan = 1,
		CeilingPlan = 2,
		EngineeringPlan = 3,
		AreaPlan = 4,
		Elevation = 5,
		Section = 20,
		Detail = 21,
		Sheet = 30
	}
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum ViewSiteApplicationTypeEnum
	{
		/// <summary>
		/// Values are implicit, 0 to 5 in order, so inserting a member renumbers every member after
		/// it.
		/// </summary>
		Unknown,
		CalbedexQA,
		CalbedexBV,
		CalbedexFM,
		CalbedexBP,
		CalbedexFreeBIM
	}
}
