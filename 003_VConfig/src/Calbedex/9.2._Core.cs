using System.Windows.Forms;
using VConfig.Data;

namespace Calbedex
{
	public enum DeleteSplitModuleResult
	{
		DeleteElement,
		DeleteModule,
		Cancel
	}
} // namespace Calbedex
