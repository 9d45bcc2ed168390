/*
 * Plugin contract with two hooks: system initialisation from a Model, and a hand-off of a
 * MainMenu.
 */
using SlimDX;
using System.Windows.Forms;
using VConfig.Data;

namespace VConfig.Data
{
	public interface PluginRender
	{
		void InitSystem(Model model);
		void AddToV3Interface(MainMenu menu);
	}
} // namespace VConfig.Data
