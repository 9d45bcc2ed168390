// Stand-in for LibTessDotNet (polygon tessellator), which the package registry here does not serve.
namespace LibTessDotNet
{
	/// <summary>Which winding numbers count as inside.</summary>
	public enum WindingRule
	{
		EvenOdd,
		NonZero,
	}
}
