using System;
using System.Windows.Forms;

namespace VConfig.Data
{
	/// <summary>
	/// Base of the editor's controls (render views, scene views): a user control with an id that stays the same for its life
	/// </summary>
	public class BaseControl : UserControl
	{
		private string _UniqueID = Guid.NewGuid().ToString();

		[System.ComponentModel.Browsable(false)]
		public string UniqueID
		{
			get { return _UniqueID; }
			set { _UniqueID = value; }
		}
	}
}
