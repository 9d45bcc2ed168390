using System.Windows.Forms;

namespace VConfig.Data
{
	/// <summary>
	/// Base of the editor's docked views: a user control with an id that stays the same between sessions.
	/// </summary>
	public class BaseControl : UserControl
	{
		private string _UniqueID = System.Guid.NewGuid().ToString();

		public string UniqueID
		{
			get { return _UniqueID; }
			set { _UniqueID = value; }
		}
	}
}
