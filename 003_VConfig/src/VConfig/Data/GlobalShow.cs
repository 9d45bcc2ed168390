using System.ComponentModel;

namespace VConfig.Data
{
	/// <summary>
	/// Where an item is shown; Description holds the user-facing label.
	/// </summary>
	public enum GlobalShow
	{
		/// <summary>
		/// User do not want to see this
		/// </summary>
		[Description("Do Not Show")]
		DoNotShow, 

		/// <summary>
		/// User want to see this in the sidebar
		/// </summary>
		[Description("Show in sidebar")]
		ShowInSideBar, 

		/// <summary>
		/// User want to see this as a stand alone form
		/// </summary>
		[Description("Show as form")]
		ShowAsForm
	}
} // namespace VConfig.Data
