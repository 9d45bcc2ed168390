/*
 * Three vertex placement strategies for the reducer: subset, optimal and memoryless.
 */
using System.Windows.Forms;
using SlimDX;

namespace VConfigData.Graphics3D
{
	namespace Reducer
	{
		public enum VertexPlacement
		{
			SUBSET_PLACEMENT,
			OPTIMAL_PLACEMENT,
			MEMORYLESS_PLACEMENT
		}
	} // namespace Reducer
} // namespace VConfigData.Graphics3D
