namespace Polygons
{
} // namespace Polygons
