// Stand-in for SlimDX (managed DirectX), which does not run on Linux: SlimDX.Windows, whose window for rendering is a plain form here.
using System.Drawing;
using System.Windows.Forms;

namespace SlimDX.Windows
{
	public class RenderForm : Form
	{
		public RenderForm() : this("SlimDX") { }
		public RenderForm(string text) { Text = text; ClientSize = new Size(800, 600); }
	}
}
