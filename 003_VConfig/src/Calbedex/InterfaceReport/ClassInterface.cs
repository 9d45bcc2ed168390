using System.Collections.Generic;

namespace Calbedex.InterfaceReport
{
	/// <summary>
	/// The interface of a class as reported: its name and its variables with their types.
	/// </summary>
	public class ClassInterface
	{
	}
}
