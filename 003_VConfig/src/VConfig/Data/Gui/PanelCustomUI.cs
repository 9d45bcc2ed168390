/*
 * OutlineHit is either none or one of four corners. PanelCustomUI supplies a custom control and a
 * property-grid object with change notifications.
 */
namespace VConfig.Data.Gui
{
	public enum OutlineHit
	{
		None,
		NorthEast,
		NorthWest,
		SouthEast,
		SouthWest
	}

	public interface PanelCustomUI
	{
		System.Windows.Forms.Control CreateCustomUI();
		event System.EventHandler NewPropertyGridObject;
		void OnPropertyGridObjectModified();
		object PropertyGridObject { get; set; }
	}

} // namespace VConfig.Data.Gui
