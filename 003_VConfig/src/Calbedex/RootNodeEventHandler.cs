/*
 * Handler signature that receives the raising RootNode and its RootNodeEventArgs.
 */
using VConfig.Data;

namespace Calbedex
{
	public delegate void RootNodeEventHandler(RootNode sender, RootNodeEventArgs e);
}
