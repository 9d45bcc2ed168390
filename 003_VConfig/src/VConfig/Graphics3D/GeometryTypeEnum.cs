/*
 * Separates normal geometry from auxiliary geometry with two enum values.
 */
using VConfig.Data;
using VConfig.Graphics3D;
using SlimDX;
using VConfig;

namespace VConfig.Graphics3D
{
	public enum GeometryTypeEnum
	{
		Normal,
		Auxiliary
	}
}
