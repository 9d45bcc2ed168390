using System.Drawing;
using System.Windows.Forms;

namespace Calbedex
{
	/// <summary>
	/// Asks what to do when a part of a module is deleted: split it off, delete the whole module, or cancel.
	/// </summary>
	public class frmDeleteSplitModule : Form
	{
		public DeleteSplitModuleResult result = DeleteSplitModuleResult.Cancel;

		public frmDeleteSplitModule()
		{
			Text = "Delete";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;
			ClientSize = new Size(380, 110);

			Label lbl = new Label();
			lbl.Text = "The selection is part of a module.\nSplit it off the module and delete it, or delete the whole module?";
			lbl.SetBounds(12, 10, 356, 44);
			Controls.Add(lbl);

			AddButton("Split module", DeleteSplitModuleResult.SplitModule, 12);
			AddButton("Delete module", DeleteSplitModuleResult.DeleteModule, 136);
			Button cancel = AddButton("Cancel", DeleteSplitModuleResult.Cancel, 260);
			CancelButton = cancel;
		}

		private Button AddButton(string text, DeleteSplitModuleResult res, int x)
		{
			Button b = new Button();
			b.Text = text;
			b.SetBounds(x, 70, 108, 28);
			b.Click += delegate { result = res; DialogResult = res == DeleteSplitModuleResult.Cancel ? DialogResult.Cancel : DialogResult.OK; };
			Controls.Add(b);
			return b;
		}
	}
}
