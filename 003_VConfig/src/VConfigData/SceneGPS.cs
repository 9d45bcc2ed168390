using System;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using VConfig.Data;

namespace VConfigData
{
    /// <summary>
    /// Helper functions to enable integration with GPS providers.
    /// </summary>
    public class SceneGPS
    {
        /// <summary>
        /// Equatorial circumference in metres (2 * pi * 6378137), the full width of the Mercator
        /// plane.
        /// </summary>
        private const double EarthSize = 40075016.68557849;


        /// <summary> Find scale by examining the size of a small portion of the reference. </summary>
        public static double? WorldScale(Double2 latlong, Scene scene)
        {
            GPSProvider gps = GetProvider(scene);
            return (gps != null ? (double?)gps.WorldScale(latlong) : null);
        }

        /// <summary> Convert world coordinates to scene coordinates. (optionally) snap to terrain height. </summary>
        public static Double3? LatLong2Scene(Double2 latlong, Scene scene, bool get_terrain_height)
        {
            GPSProvider gps = GetProvider(scene);
            if (gps == null) return null;
            Double3 result = gps.LatLong2Scene(latlong, get_terrain_height);
            return result;
        }

        /// <summary> Convert scene coordinates to world coordinates. </summary>
        public static Double2? Scene2LatLong(Double3 scene_coords, Scene scene)
        {
            GPSProvider gps = GetProvider(scene);
            if (gps == null) return null;
            Double2 result = gps.Scene2LatLong(scene_coords);
            return result;
        }

        /// <summary> Convert world coordinates to mercator coordinates. </summary>
        public static Double2 LatLong2Mercator(Double2 latlong_coords)
        {
            // X holds latitude and Y longitude. rel is 0..1 with the origin top left; latitude 0,
            // longitude 0 gives (0.5, 0.5).
            Double2 rel = new Double2((latlong_coords.Y / 360.0 + 0.5),
                                                0.5 - (Math.Log(Math.Tan((90.0 + latlong_coords.X) * Math.PI / 360.0)) / Math.PI * 0.5));
            // Moves the origin to the centre and flips Y so north is positive; longitude 180 maps
            // to X = 20037508.34.
            return new Double2(rel.X - 0.5, (0.5- rel.Y)) * EarthSize;
        }

        /// <summary> Convert mercator coordinates to latlong coordinates. </summary>
        public static Double2 Mercator2LatLong(Double2 mercator_coords)
        {
            Double2 lookup = new Double2(mercator_coords.X / EarthSize + 0.5, 0.5 - mercator_coords.Y / EarthSize);
            // Inverse of LatLong2Mercator; the result is again (latitude, longitude).
            return new Double2((360.0 / Math.PI * (Math.Atan(Math.Exp((1 - 2 * lookup.Y) * Math.PI)) - Math.PI / 4)), lookup.X * 360.0 - 180.0);
        }

        private static GPSProvider GetProvider(Scene scene)
        {
            // A null scene means the current scene.
            if (scene == null) scene = DB.CurrentScene;
            // The first GPSProvider found is used; with none, the public helpers return null.
            foreach (var inst in scene.GetClassInstances())
                if (inst is GPSProvider) return inst as GPSProvider;
            return null;
        }
    }
}
