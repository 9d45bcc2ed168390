/*
 * A utility plugin whose parameterless constructor registers a WallItemInterface with
 * OldItemInterface. The registration runs when PluginManager.LoadPlugin creates it as a
 * PluginUtility.
 */
using System.Windows.Forms;
using VConfig.Data;

namespace Calbedex.Graphics3D
{
	public class WallItemPlugin : PluginUtility
	{
		public WallItemPlugin()
        {
            OldItemInterface.RegisterInterface(new WallItemInterface(WallItemInterface.InterfaceName));
        }

    }
}
