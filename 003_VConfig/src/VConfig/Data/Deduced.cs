namespace VConfig.Geometry
{
} // namespace VConfig.Geometry

namespace VConfig.Constraints
{
} // namespace VConfig.Constraints

namespace VConfig.Data.Yf
{
} // namespace VConfig.Data.Yf

namespace VConfig.Data.Components
{
} // namespace VConfig.Data.Components

namespace VConfigData.DXUtils.Lighting
{
} // namespace VConfigData.DXUtils.Lighting

namespace Calbedex.Utility
{
} // namespace Calbedex.Utility
