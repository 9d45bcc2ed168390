/*
 * Turns one glyph outline from a WPF GlyphTypeface into a flat triangle mesh. The outline is
 * flattened into polylines, and every point is divided by the font size into em units. Points are
 * kept both as one flat list and as per-figure contours, then shifted onto the side bearing and
 * baseline with Y flipped to point up. The contours are triangulated with the non-zero winding
 * rule, and the returned indices are stored with the flat points, at z = 0, in a CPUMesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Media;
using System.Windows;

using Calbedex.Shared.Geometry2D;

using LibTessDotNet;

namespace VConfigData.DXUtils
{
    public class GlyphMesh
    {
        public static CPUMesh CreateGlyphMesh(GlyphTypeface glyphTypeface, ushort glyphIdx, double fontSize, double hintSize)
        {
            var points = new List<Double2>();
            var contours = new List<List<Double2>>();
            var txtgeom = glyphTypeface.GetGlyphOutline(glyphIdx, fontSize, hintSize) as PathGeometry;
            // Flattening replaces curves with PolyLineSegment runs at a tolerance relative to the
            // glyph size; the segment loop below depends on this and throws on any other segment
            // type.
            var flattened = txtgeom.GetFlattenedPathGeometry(0.003, ToleranceType.Relative);
            var bb = new AABS();

            foreach (var figure in flattened.Figures)
            {
                var contour = new List<Double2>();
                // Dividing by fontSize gives em units: with fontSize 48, an outline X of 24
                // becomes 0.5. GlyphTypeface side bearing and baseline metrics are also
                // em-relative, so they can be added directly below.
                var startpoint = new Double2(figure.StartPoint.X / fontSize, figure.StartPoint.Y / fontSize);
                contour.Add(startpoint);
                // Each point goes into both lists in the same order, so the flat list is the
                // contours laid end to end.
                points.Add(startpoint);

                foreach (var segment in figure.Segments)
                {
                    var polyseg = segment as PolyLineSegment;
                    if (polyseg == null) throw new Exception("Not a polyline segment");
                    foreach (var point in polyseg.Points)
                    {
                        var nu = new Double2(point.X / fontSize, point.Y / fontSize);
                        bb.Update(nu);
                        contour.Add(nu);
                        points.Add(nu);
                    }
                }
                contours.Add(contour);
            }

            // move the glyph into place relative to its baseline and side bearing:
            for (int pointidx = 0; pointidx < points.Count; pointidx++)
                points[pointidx] = new Double2(points[pointidx].X - bb.Min.X + glyphTypeface.LeftSideBearings[glyphIdx],
                    bb.Size.Y - (points[pointidx].Y - bb.Min.Y) - glyphTypeface.DistancesFromHorizontalBaselineToBlackBoxBottom[glyphIdx]);
            // The contours are separate lists, so they get the same transform as the flat points.
            // Y is flipped inside the box: with Min.Y 0.1 and Size.Y 0.7, the topmost outline
            // point (y 0.1) lands at 0.7 minus the baseline-to-bottom distance, which puts the box
            // bottom at minus that distance.
            for (int contouridx = 0; contouridx < contours.Count; contouridx++)
                for (int pointidx = 0; pointidx < contours[contouridx].Count; pointidx++)
                    contours[contouridx][pointidx] = new Double2(contours[contouridx][pointidx].X - bb.Min.X + glyphTypeface.LeftSideBearings[glyphIdx],
                        bb.Size.Y - (contours[contouridx][pointidx].Y - bb.Min.Y) - glyphTypeface.DistancesFromHorizontalBaselineToBlackBoxBottom[glyphIdx]);
            
            // A glyph with no figures has empty lists, so the transforms above did nothing and the
            // method returns null instead of a mesh.
            if (txtgeom.Figures.Count == 0) return null;

            int[] indices = Mesher2DLibTess.Triangulate(contours, LibTessDotNet.WindingRule.NonZero);

            // The triangle count is the index count divided by three, e.g. 27 indices give 9
            // triangles.
            var ret = new CPUMesh(points.Count, indices.Length / 3, true, false, false, false, false);
            ret.Positions = new SlimDX.Vector3[points.Count];
            for (int pidx=0;pidx<points.Count;pidx++) ret.Positions[pidx]=new SlimDX.Vector3((float)points[pidx].X, (float)points[pidx].Y, 0);
            ret.Indices = indices;
             
            return ret;
        }

    }
}
