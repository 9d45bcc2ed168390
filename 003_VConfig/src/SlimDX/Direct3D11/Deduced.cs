namespace SlimDX.Direct3D11
{
} // namespace SlimDX.Direct3D11


namespace System.Windows.Forms
{
} // namespace System.Windows.Forms
