/*
 * Recovers the center and radius that packed coordinates were scaled by, so callers decode each
 * coordinate as v * Radius + Center. BOUNDINGSPHERERADIUS reads the stored sphere, any other mode
 * derives the values from the bounding box, and missing attributes give null.
 */
using System;
using System.Xml;
using SlimDX;
using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.Render;
using System.Linq;
using VConfig.Graphics3D.Scene;
using VConfigData.Graphics3D;
using VConfigData.DXUtils;


namespace VConfigData.FileFormats
{
    public partial class DC3File
    {
        private static BoundingSphere? ExtractNormalization(XmlNode geometry, RenderNode.CoordinateNormalization normalization)
        {
            if (normalization == RenderNode.CoordinateNormalization.BOUNDINGSPHERERADIUS)
            {
                if (geometry.Attributes["boundingcenter"] != null)
                    return new BoundingSphere(
                            ToolsIO.GetVector3(geometry, "boundingcenter"),
                            ToolsIO.GetFloatValue(geometry, "boundingradius"));
            }
            else
            {
                // Example: bbmin (0,0,0) and bbmax (4,2,1) give center (2,1,0.5) and radius 2,
                // half the largest extent.
                if (geometry.Attributes["bbmin"] != null && geometry.Attributes["bbmax"] != null)
                {
                    var bbmin = ToolsIO.GetVector3(geometry, "bbmin");
                    var bbmax = ToolsIO.GetVector3(geometry, "bbmax");
                    var dp = bbmax - bbmin;
                    var radius = Math.Max(dp.X, Math.Max(dp.Y, dp.Z))*0.5f;
                    return new BoundingSphere((bbmax + bbmin) * 0.5f, radius);
                }
            }
            return null;
        }
    }
}
