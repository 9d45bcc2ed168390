/*
 * Describes an oriented box by its center and three half-axis vectors, and measures it along any
 * direction by projecting its eight corners.
 */
using System;
using System.Linq;
using Calbedex.Shared.Geometry3D;

namespace VConfig.Graphics3D
{
    public class OBBox
    {
        public readonly Double3 Center;
        public readonly Double3 X;
        public readonly Double3 Y;
        public readonly Double3 Z;

        public OBBox(Double3 center, Double3 x, Double3 y, Double3 z)
        {
            Center = center;
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// The half-axes run from the center to a face, so the full size is twice their length.
        /// </summary>
        public double Width { get { return 2 * X.Length(); } }
        public double Height { get { return 2 * Y.Length(); } }
        public double Depth { get { return 2 * Z.Length(); } }

        /// <summary>
        /// The extent along the direction, e.g. with center 0 and X=(1,0,0), direction (1,0,0)
        /// gives max 1 and min -1, so a size of 2.
        /// </summary>
        public double SizeIn(Double3 direction)
        {
            return MaxIn(direction) - MinIn(direction);
        }
        public double MaxIn(Double3 direction)
        {
            // Normalizing first makes the result independent of the direction's length.
            direction = direction.Normalize();
            // Each line projects one of the eight corners Center ±X ±Y ±Z and keeps the largest
            // value.
            double max = direction.Dot(Center + X + Y + Z);
            max = Math.Max(max, direction.Dot(Center - X + Y + Z));
            max = Math.Max(max, direction.Dot(Center - X - Y + Z));
            max = Math.Max(max, direction.Dot(Center - X - Y - Z));
            max = Math.Max(max, direction.Dot(Center + X - Y - Z));
            max = Math.Max(max, direction.Dot(Center + X + Y - Z));
            max = Math.Max(max, direction.Dot(Center - X + Y - Z));
            max = Math.Max(max, direction.Dot(Center + X - Y + Z));
            return max;
        }

        /// <summary>
        /// Same eight corners as MaxIn, keeping the smallest projection.
        /// </summary>
        public double MinIn(Double3 direction)
        {
            direction = direction.Normalize();
            double min = direction.Dot(Center + X + Y + Z);
            min = Math.Min(min, direction.Dot(Center - X + Y + Z));
            min = Math.Min(min, direction.Dot(Center - X - Y + Z));
            min = Math.Min(min, direction.Dot(Center - X - Y - Z));
            min = Math.Min(min, direction.Dot(Center + X - Y - Z));
            min = Math.Min(min, direction.Dot(Center + X + Y - Z));
            min = Math.Min(min, direction.Dot(Center - X + Y - Z));
            min = Math.Min(min, direction.Dot(Center + X - Y + Z));
            return min;
        }
    }
}
