namespace VConfig.Graphics3D.Scene
{
} // namespace VConfig.Graphics3D.Scene
