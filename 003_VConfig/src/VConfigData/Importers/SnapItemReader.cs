/*
 * Reads snap geometry from a text file, one item per line, and appends line, circle, arc and point
 * snap items to the caller's list. Each line is lowercased, its commas are turned into dots and it
 * is split on single spaces; the first token picks the item type and keyword tokens at fixed
 * positions must match. Numbers are parsed with DB.nfi, and positions and directions are mapped
 * through the given transform. When the file does not exist, the list is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using SlimDX;
using Calbedex.Graphics3D;
using VConfig.Data;

namespace VConfigData.Importers
{
    public class SnapItemReader
    {

        /// <summary>
        /// Each new item gets the current list count as its index, so numbering continues after
        /// entries already in the list.
        /// </summary>
        public static void AddSnapItems(string filename, Matrix transform, ref List<ISnapItem> snapitems)
        {
            if (!File.Exists(filename))
                return;
            TextReader tr = new StreamReader(filename);
            string line;

            while ((line = tr.ReadLine()) != null)
            {
                // Turning commas into dots lets "1,5" parse as 1.5; tokens must be separated by
                // single spaces, since a double space adds an empty token and shifts every
                // position.
                string[] nibbles = line.ToLower().Replace(',', '.').Split(' ');
                if (nibbles[0] == "snapline:")
                {
                    // Expected form: "snapline: start x y z end x y z".
                    if (nibbles[1] == "start" && nibbles[5] == "end")
                    {

                        Vector3 start = new Vector3(float.Parse(nibbles[2], DB.nfi), float.Parse(nibbles[3], DB.nfi), float.Parse(nibbles[4], DB.nfi));
                        Vector3 end = new Vector3(float.Parse(nibbles[6], DB.nfi), float.Parse(nibbles[7], DB.nfi), float.Parse(nibbles[8], DB.nfi));
                        LineSnapItem lsi = new LineSnapItem(null, snapitems.Count);
                        lsi.start_point = Vector3.TransformCoordinate(start, transform);
                        lsi.end_point = Vector3.TransformCoordinate(end, transform);
                        snapitems.Add(lsi);
                    }
                }
                else if (nibbles[0] == "snapcircle:")
                {
                    // Expected form: "snapcircle: center x y z radius r normal x y z".
                    if (nibbles[1] == "center" && nibbles[5] == "radius" && nibbles[7] == "normal")
                    {
                        Vector3 center = new Vector3(float.Parse(nibbles[2], DB.nfi), float.Parse(nibbles[3], DB.nfi), float.Parse(nibbles[4], DB.nfi));
                        float radius = float.Parse(nibbles[6], DB.nfi);
                        Vector3 normal = new Vector3(float.Parse(nibbles[8], DB.nfi), float.Parse(nibbles[9], DB.nfi), float.Parse(nibbles[10], DB.nfi));
                        CircleSnapItem csi = new CircleSnapItem(null, snapitems.Count);
                        csi.center_point = Vector3.TransformCoordinate(center, transform);
                        // The radius is scaled by turning (r,0,0) as a direction and taking its
                        // length: r = 1 under a uniform scale of 2 becomes 2, and translation has
                        // no effect.
                        csi.radius = Vector3.TransformNormal(new Vector3(radius,0,0), transform).Length();
                        csi.normal = Vector3.TransformNormal(normal, transform);
                        // Renormalised because a scaling transform changes the normal's length.
                        csi.normal.Normalize();
                        snapitems.Add(csi);
                    }
                }
                else if (nibbles[0] == "snaparc:")
                {
                    // Expected form: "snaparc: center x y z normal x y z start x y z angle a"; the
                    // angle is taken as written and is not transformed.
                    if (nibbles[1] == "center" && nibbles[5] == "normal" && nibbles[9] == "start" && nibbles[13] == "angle")
                    {
                        Vector3 center = new Vector3(float.Parse(nibbles[2], DB.nfi), float.Parse(nibbles[3], DB.nfi), float.Parse(nibbles[4], DB.nfi));
                        Vector3 normal = new Vector3(float.Parse(nibbles[6], DB.nfi), float.Parse(nibbles[7], DB.nfi), float.Parse(nibbles[8], DB.nfi));
                        Vector3 start = new Vector3(float.Parse(nibbles[10], DB.nfi), float.Parse(nibbles[11], DB.nfi), float.Parse(nibbles[12], DB.nfi));
                        float angle = float.Parse(nibbles[14], DB.nfi);
                        ArcSnapItem csi = new ArcSnapItem(null, snapitems.Count);
                        csi.center_point = Vector3.TransformCoordinate(center, transform);
                        csi.start_point = Vector3.TransformCoordinate(start, transform);
                        csi.normal = Vector3.TransformNormal(normal, transform);
                        csi.angle = angle;
                        csi.normal.Normalize();
                        snapitems.Add(csi);
                    }
                }
                else if (nibbles[0] == "snappoint:")
                {
                    // Only tokens 2 to 4 are read, so token 1 can be any word, e.g. "snappoint: at
                    // 1 2 3".
                    Vector3 center = new Vector3(float.Parse(nibbles[2], DB.nfi), float.Parse(nibbles[3], DB.nfi), float.Parse(nibbles[4], DB.nfi));
                    PointSnapItem ppsi = new PointSnapItem(null, snapitems.Count);
                    ppsi.point = Vector3.TransformCoordinate(center, transform);
                    snapitems.Add(ppsi);
                }
            }
            tr.Close();
        }
    }
}
