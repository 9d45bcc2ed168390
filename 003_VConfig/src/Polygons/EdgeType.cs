/*
 * EdgeType sorts polygon vertices into five kinds; HP maps Prev, Cur and Next to 0, 1 and 2.
 */
namespace Polygons
{
	public enum EdgeType
	{
		StartVertex,
		EndVertex,
		RegularVertex,
		SplitVertex,
		MergeVertex
	}
	public enum HP : int
	{
		Prev,
		Cur,
		Next
	}
} // namespace Polygons
