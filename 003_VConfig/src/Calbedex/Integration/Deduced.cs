namespace Calbedex.Integration.Model
{
} // namespace Calbedex.Integration.Model

namespace Calbedex.Integration.Viewer
{
} // namespace Calbedex.Integration.Viewer

namespace Calbedex.Integration.Viewer.Simulator
{
} // namespace Calbedex.Integration.Viewer.Simulator
