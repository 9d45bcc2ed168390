/*
 * Static 2D geometry helpers: distance and nearest point from a point to a segment, signed
 * distance to an infinite line, and segment intersection. The segment routines use two dot
 * products against the segment direction to pick an endpoint or a perpendicular projection.
 * LineLineHit rejects degenerate and near-parallel pairs, then checks that LineLineIntersect's
 * point lies within both segments.
 */
using System;
using System.Linq;
using VConfig.Data;

namespace VConfigData.Graphics2D
{
    public class ToolsGeometry
    {
        public static float Point2LineDist(Point2D l0, Point2D l1, Point2D p)
        {
            Point2D v = l1 - l0;
            Point2D w = p - l0;

            float alpha = Point2D.Dot(v, w);

            // A negative alpha means p projects before l0, so l0 is the nearest point.
            if (alpha < 0.0)
            {
                return w.Length();
            }

            Point2D p0 = p - l1;

            float beta = Point2D.Dot(v, p0);

            // A positive beta means p projects past l1, so l1 is the nearest point.
            if (beta > 0.0)
            {
                return p0.Length();
            }

            // Example: l0=(0,0), l1=(2,0), p=(1,1) gives alpha=2, beta=-2, a normal of (0,-1) and
            // a distance of 1.
            Point2D line_normal = new Point2D(v.Y, -v.X);
            line_normal.Normalize();

            return Math.Abs(Point2D.Dot(w, line_normal));
        }
        public static Point2D Point2Line(Point2D l0, Point2D l1, Point2D p)
        {
            Point2D v = l1 - l0;
            Point2D w = p - l0;

            float alpha = Point2D.Dot(v, w);

            if (alpha < 0.0)
            {
                return l0;
            }

            Point2D p0 = p - l1;

            float beta = Point2D.Dot(v, p0);

            if (beta > 0.0)
            {
                return l1;
            }


            Point2D line_normal = new Point2D(v.Y, -v.X);
            line_normal.Normalize();

            // Subtracting w's normal component moves p onto the segment.
            return p - line_normal * Point2D.Dot(w, line_normal);
        }
        public static float Point2InfLine(Point2D line_center, Point2D line_normal, Point2D p)
        {
            Point2D v = p - line_center;

            line_normal.Normalize();

            // The result is signed: positive on the side the normal faces.
            return Point2D.Dot(v, line_normal);
        }
        public static double Det(double v0, double v1, double v2, double v3)
        {
            return (v0 * v3 - v1 * v2);
        }
        /// <summary>
        /// Treats both inputs as infinite lines; the shared denominator is zero for parallel lines,
        /// which LineLineHit excludes beforehand.
        /// </summary>
        public static Point2D LineLineIntersect(Point2D l0_a, Point2D l0_b, Point2D l1_a, Point2D l1_b)
        {
            // taken from http://en.wikipedia.org/wiki/Line-line_intersection
            double R_x = Det(Det(l0_a.X, l0_a.Y, l0_b.X, l0_b.Y), l0_a.X - l0_b.X, Det(l1_a.X, l1_a.Y, l1_b.X, l1_b.Y), l1_a.X - l1_b.X) / Det(l0_a.X - l0_b.X, l0_a.Y - l0_b.Y, l1_a.X - l1_b.X, l1_a.Y - l1_b.Y);
            double R_y = Det(Det(l0_a.X, l0_a.Y, l0_b.X, l0_b.Y), l0_a.Y - l0_b.Y, Det(l1_a.X, l1_a.Y, l1_b.X, l1_b.Y), l1_a.Y - l1_b.Y) / Det(l0_a.X - l0_b.X, l0_a.Y - l0_b.Y, l1_a.X - l1_b.X, l1_a.Y - l1_b.Y);

            return new Point2D((float)R_x, (float)R_y);
        }
        public static bool LineLineHit(Point2D l0_a, Point2D l0_b, Point2D l1_a, Point2D l1_b)
        {
            // Degenerate lines
            Point2D dir0 = l0_a - l0_b;

            if (dir0.Length() < 0.001)
            {
                return false;
            }

            Point2D dir1 = l1_a - l1_b;

            if (dir1.Length() < 0.001)
            {
                return false;
            }

            // dot(dir0, n) is the 2D cross product, unnormalized, so the 0.01 threshold scales
            // with segment lengths.
            Point2D n = new Point2D(-dir1.Y, dir1.X);

            // Parallel
            if (Math.Abs(Point2D.Dot(dir0, n)) < 0.01)
            {
                return false;
            }    

            Point2D p = LineLineIntersect(l0_a, l0_b, l1_a, l1_b);
            Point2D d;

            // dir0 points toward l0_a, so a positive dot means p lies beyond l0_a.
            d = p - l0_a;

            if (Point2D.Dot(dir0, d) > 0.0f)
            {
                return false;
            }

            d = p - l0_b;

            if (Point2D.Dot(-dir0, d) > 0.0f)
            {
                return false;
            }

            d = p - l1_a;

            if (Point2D.Dot(dir1, d) > 0.0f)
            {
                return false;
            }

            d = p - l1_b;

            if (Point2D.Dot(-dir1, d) > 0.0f)
            {
                return false;
            }


            // Touching endpoints count as hits, since only strictly positive dots reject.
            return true;
        }
    }
}
