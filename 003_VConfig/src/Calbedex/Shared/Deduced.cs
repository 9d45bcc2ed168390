namespace Calbedex.Shared.Features.Geometry3D
{
} // namespace Calbedex.Shared.Features.Geometry3D
