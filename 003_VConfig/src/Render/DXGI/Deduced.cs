namespace Render.DXGI
{
} // namespace Render.DXGI
