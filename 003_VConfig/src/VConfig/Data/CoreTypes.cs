/*
 * Shared enums and small contracts for the data layer. They cover the editor Mode values that
 * IComplexRender methods return, message severity levels, main-form and message-form callbacks, a
 * web-server plugin contract, and bit-valued report formats and scaling axes.
 */
using System.Windows.Forms;
using System.Xml;
using System;
using SlimDX;

namespace VConfig.Data
{
	public enum ClassNameType
	{
		GuiName,
		ClassName,
		Both,
		/// <summary>
		/// Name has the same value as GuiName (0), so the two compare equal and Name is not a
		/// fourth choice.
		/// </summary>
		Name = GuiName
	}
	public enum ErrorLevel
	{
		Message,
		Warning,
		Error,
		Exception,
		Info
	}
	public enum FolderClassType
	{
		Element,
		Organizer
	}

	public enum FolderType
	{
		Normal,
		System0
	}

	public interface IMainForm
	{
		void SetTreeNodeText(object tag, string text);
		void SelectNode(object obj);
		void Close();
		void UpdateMaterials();
		void SetTreeStructureVisibility(bool IsVisible);
		void ClearGUI();
		void UpdateHeaderText();
	}


	public interface IMessageForm
	{
		void SetMessage(string text, bool highlight);
		void CheckMessage();
	}

	public enum Mode
	{
		IgnoreMouseUp,
		CreatePluginType,
		CreatePluginTypeMouseDown,
		CreatePluginTypeContinue,
		Create,
		CreateElement,
		Select,
		SelfDrag,
		MoveTo,
		Drag,
		MeasureBegin,
		PlugSelected,
		PlugDrag,
		PlaceIVisual,
		PlaceScene,
		MultiSelect,
		CreateLine,
		CreateLineMouseDown,
		PasteVariables,
		CreateGuidePoint,
		None
	}

	public interface PluginWebServer
	{
		string CommandPrefix { get; }
		void SessionCreate(string sessionid);
		void SessionDestroy(string sessionid);
		/// <summary>
		/// camerapos and targetpos are passed by ref, so a handler can change both; the response
		/// goes to the output writer.
		/// </summary>
		bool HandleCommand(string command, string[] arguments, XmlTextWriter output, ref Vector3 camerapos, ref Vector3 targetpos, Calbedex.ViewFrustum frustum, Control invocation_control);
	}
	public enum ReportFormats
	{
		None = 0x00,
		Xml = 0x01,
		Word = 0x02,
		Excel = 0x04,
		Html = 0x08
	}
	public enum ScalingOptions
	{
		None,
		/// <summary>
		/// None is 0, and each combined value is the sum of its single-axis bits: XZ = X | Z = 1 +
		/// 4 = 5.
		/// </summary>
		X = 1, Y = 2, Z = 4, XY = 3, XZ = 5, YZ = 6, XYZ = 7
	}

	public delegate void VariableEventHandler(IVarContainer sender, VariableEventArgs e);
} // namespace VConfig.Data
