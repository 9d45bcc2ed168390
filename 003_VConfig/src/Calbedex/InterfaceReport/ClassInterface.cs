namespace Calbedex.InterfaceReport
{
	/// <summary>
	/// The interface of a class as reported (the model keeps a list of them).
	/// </summary>
	public class ClassInterface
	{
	}
}
