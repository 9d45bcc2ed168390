/*
 * Init takes the Model; ShouldStop decides for a Model and Pair whether to stop.
 */
namespace VConfigData.Graphics3D
{
	namespace Reducer
	{
		public interface StopCriteria
		{
			void Init(Model model);
			bool ShouldStop(Model model, Pair pair);
		}
	} // namespace Reducer
} // namespace VConfigData.Graphics3D
