/*
 * Event data holding one RootNode: the child added or removed, or, for TextChanged, the node
 * itself.
 */
using System;

namespace Calbedex
{
	public class RootNodeEventArgs: EventArgs
	{
		public RootNode Child;
		
		public RootNodeEventArgs(RootNode child)
		{
			this.Child = child;			
		}
	}
}
