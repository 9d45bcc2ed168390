using System;

namespace NavisworksPlugin
{
    public enum SelectionBehavior
    {
        All,
        Guid,
        Layers
    }

    public static class Utils
    {
        /// <summary>Meters per unit of the document.</summary>
        public static double GetScale(Autodesk.Navisworks.Api.Units units)
        {
            switch (units)
            {
                case Autodesk.Navisworks.Api.Units.Centimeters: return 0.01;
                case Autodesk.Navisworks.Api.Units.Millimeters: return 0.001;
                case Autodesk.Navisworks.Api.Units.Feet: return 0.3048;
                case Autodesk.Navisworks.Api.Units.Inches: return 0.0254;
                case Autodesk.Navisworks.Api.Units.Yards: return 0.9144;
                case Autodesk.Navisworks.Api.Units.Kilometers: return 1000;
                case Autodesk.Navisworks.Api.Units.Miles: return 1609.344;
                case Autodesk.Navisworks.Api.Units.Micrometers: return 1e-6;
                case Autodesk.Navisworks.Api.Units.Mils: return 2.54e-5;
                case Autodesk.Navisworks.Api.Units.Microinches: return 2.54e-8;
                default: return 1;
            }
        }

        /// <summary>The kind of source file, from its extension (".ifc", ...).</summary>
        public static FileType GetFileType(string extension)
        {
            switch ((extension ?? "").Trim().TrimStart('.').ToLowerInvariant())
            {
                case "rvt": return FileType.rvt;
                case "ifc": return FileType.ifc;
                case "dgn": return FileType.dgn;
                default: return FileType.none;
            }
        }
    }
}
