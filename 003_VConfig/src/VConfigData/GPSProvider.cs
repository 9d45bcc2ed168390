/*
 * Converts between latitude/longitude and scene coordinates, with optional terrain height, and
 * gives a world scale at a latitude/longitude point.
 */
namespace VConfigData
{
	public interface GPSProvider
	{
		Calbedex.Shared.Geometry3D.Double3 LatLong2Scene(Calbedex.Shared.Geometry2D.Double2 latlong_coords, bool get_terrain_height);
		double WorldScale(Calbedex.Shared.Geometry2D.Double2 latlong_coords);
		Calbedex.Shared.Geometry2D.Double2 Scene2LatLong(Calbedex.Shared.Geometry3D.Double3 scene_coords);
	}
} // namespace VConfigData
