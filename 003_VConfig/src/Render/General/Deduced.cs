namespace Render.General
{
} // namespace Render.General
