using Calbedex.Shared.Geometry3D;
using System;
using System.Collections.Generic;

namespace VConfigData.Graphics3D.Reducer
{
    /// <summary>
    /// Builds non-edges by bucketing vertices into a cubic grid sized to the point count, so each
    /// vertex is only tested against vertices in nearby cells rather than against every vertex.
    /// </summary>
    public class OccupancyPairSelector : PairSelector
    {
        /* Create non-edges using a bin distribution of points for faster point
         * lookkup. The dimensions of the points in the grid are adjusted to
         * the size of the input point cloud.
         * Add valid non-edges to all pairs in both vertices in the pair
         */
        public override void CreateNonEdges(Model model)
        {
            List<Vertex> vertices = model.Vertices;
            /* Find min and max of all vertices */
            double big = float.MaxValue;
            double minx = big;
            double maxx = -big;
            double miny = big;
            double maxy = -big;
            double minz = big;
            double maxz = -big;

            for (int i = 0; i < vertices.Count; i++)
            {
                Double3 p = vertices[i].Coordinate;
                if (p.X < minx) minx = p.X;
                if (p.X > maxx) maxx = p.X;
                if (p.Y < miny) miny = p.Y;
                if (p.Y > maxy) maxy = p.Y;
                if (p.Z < minz) minz = p.Z;
                if (p.Z > maxz) maxz = p.Z;
            }

            double xd = maxx - minx;
            double yd = maxy - miny;
            double zd = maxz - minz;

            // There are about 1.3 cells per axis for each cube root of the vertex count, with a
            // floor of 2. For example, 1000 vertices give (int)(10 * 1.3) = 13 cells per axis.
            int size = (int)(Math.Pow((float)vertices.Count, (1.0 / 3.0)) * 1.3);
            if (size < 2)
                size = 2;
            List<Vertex>[,,] grid = new List<Vertex>[size, size, size];

            // Dividing by extent + 1 keeps the largest coordinate strictly below size, so bin
            // indices stay in 0..size-1. It also avoids division by zero for a flat cloud. For
            // example, xd = 9 and size = 13 give mx = 1.3, and the max index is (int)11.7 = 11.
            double mx = size / (xd + 1);
            double my = size / (yd + 1);
            double mz = size / (zd + 1);

            /* Distibute all vertices in the bin */
            for (int i = 0; i < vertices.Count; i++)
            {
                Double3 p = vertices[i].Coordinate;
                int x = (int)((p.X - minx) * mx);
                int y = (int)((p.Y - miny) * my);
                int z = (int)((p.Z - minz) * mz);

                if (grid[x, y, z] == null)
                {
                    grid[x, y, z] = new List<Vertex>();
                }
                grid[x, y, z].Add(vertices[i]);
            }

            /* Create edges using normal n square algorithm with resitriction
             * to the threshold bin region vertices. This is faster for point sets 
             * that are more or less evenly distibuted */

            float threshold = this.GetNonEdgeThreshold();
            //iterate over all vertices
            for (int i = 0; i < vertices.Count; i++)
            {
                Vertex v1 = vertices[i];
                Double3 p = v1.Coordinate;

                /* Calculate region bounds */
                int x1 = (int)((p.X - minx - threshold) * mx);
                if (x1 < 0)
                {
                    x1 = 0;
                }
                int y1 = (int)((p.Y - miny - threshold) * my);
                if (y1 < 0)
                {
                    y1 = 0;
                }
                int z1 = (int)((p.Z - minz - threshold) * mz);
                if (z1 < 0)
                {
                    z1 = 0;
                }
                int x2 = (int)((p.X - minx + threshold) * mx);
                if (x2 >= size)
                {
                    x2 = size - 1;
                }
                int y2 = (int)((p.Y - miny + threshold) * my);
                if (y2 >= size)
                {
                    y2 = size - 1;
                }
                int z2 = (int)((p.Z - minz + threshold) * mz);
                if (z2 >= size)
                {
                    z2 = size - 1;
                }

                for (int x = x1; x <= x2; x++)
                {
                    for (int y = y1; y <= y2; y++)
                    {
                        for (int z = z1; z <= z2; z++)
                        {
                            List<Vertex> region = grid[x, y, z];
                            if (region != null)
                            {
                                for (int j = 0; j < region.Count; j++)
                                {
                                    Vertex v2 = region[j];
                                    // Each unordered pair is reached from both of its vertices.
                                    // The FindPair check inside AddNonEdgeIfUnderThreshold keeps
                                    // the second visit from adding a duplicate.
                                    this.AddNonEdgeIfUnderThreshold(v1, v2);
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
