/*
 * Four value types, each with a Category attribute: String is marked LUA, and the other three are
 * marked Both.
 */
using System;
using System.ComponentModel;

namespace Calbedex.InterfaceReport
{
	public enum VarType
	{

		[Category("Both")]
		Integer,
		[Category("Both")]
		Float,
		[Category("Both")]
		Boolean,
		[Category("LUA")]
		String
	}
} // namespace Calbedex.InterfaceReport
