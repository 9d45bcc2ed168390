/*
 * Enum of four outcomes: delete the element, delete the module, split the module, or cancel.
 */
using System.Windows.Forms;
using VConfig.Data;

namespace Calbedex
{
	public enum DeleteSplitModuleResult
	{
		DeleteElement,
		DeleteModule,
		SplitModule,
		Cancel
	}
} // namespace Calbedex
