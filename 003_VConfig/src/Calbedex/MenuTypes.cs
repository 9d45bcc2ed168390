/*
 * Thirteen menu kinds: System, nine kinds ending in Root, App, Render and none.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using VConfig.Data;
using SlimDX;
using System.ComponentModel.Design.Serialization;

namespace Calbedex
{
	public enum MenuTypes
	{
		System,
		AssetRoot,
		ElementRoot,
		ClassRoot,
		InterfacesRoot,
		GlobalsRoot,
		DataViewRoot,
		MaterialsRoot,
		ScenesRoot,
		RenderScriptsRoot,
		App,
		Render,
		none
	}
} // namespace Calbedex
