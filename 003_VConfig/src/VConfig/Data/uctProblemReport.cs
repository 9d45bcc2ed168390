using System.Drawing;
using System.Windows.Forms;

namespace VConfig.Data
{
	/// <summary>
	/// Dialog reporting a problem: a header, a short text and the details; OK, or OK and Quit (Quit answers Cancel).
	/// </summary>
	public class uctProblemReport : Form
	{
		public enum ePrButtons
		{
			OK,
			OK_QUIT
		}

		public uctProblemReport(string title, string header, string details, ePrButtons buttons)
		{
			Text = title;
			Size = new Size(560, 420);
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;

			Label lbl = new Label();
			lbl.Text = header;
			lbl.Dock = DockStyle.Top;
			lbl.Height = 60;

			TextBox txt = new TextBox();
			txt.Multiline = true;
			txt.ReadOnly = true;
			txt.ScrollBars = ScrollBars.Both;
			txt.Text = (details ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
			txt.Dock = DockStyle.Fill;

			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.FlowDirection = FlowDirection.RightToLeft;
			panel.Dock = DockStyle.Bottom;
			panel.Height = 36;

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			AcceptButton = ok;
			if (buttons == ePrButtons.OK_QUIT)
			{
				Button quit = new Button();
				quit.Text = "Quit";
				quit.DialogResult = DialogResult.Cancel;
				panel.Controls.Add(quit);
			}
			panel.Controls.Add(ok);

			Controls.Add(txt);
			Controls.Add(lbl);
			Controls.Add(panel);
		}
	}
}
