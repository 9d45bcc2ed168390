namespace Calbedex.Analysis.Simulation
{
} // namespace Calbedex.Analysis.Simulation

namespace Calbedex.Analysis.Simulation.KDTree
{
} // namespace Calbedex.Analysis.Simulation.KDTree
