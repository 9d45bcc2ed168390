// Stand-in for the Navisworks geometry types: an item's geometry (triangles, points), its colour and transform, points and vectors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    [Flags]
    public enum PrimitiveTypes { None = 0, Triangles = 1, Lines = 2, Points = 4, SnapPoints = 8, Text = 16 }

    public class ModelGeometry
    {
        public class Vertex
        {
            public Point3D Position;
            public Color Color;
        }

        public Color ActiveColor { get; set; } = new Color(0.5, 0.5, 0.5);
        public double ActiveTransparency { get; set; }
        public bool IsSolid { get; set; } = true;
        public Transform3D ActiveTransform { get; set; } = Transform3D.Identity;

        internal List<Vertex[]> Triangles { get; } = new List<Vertex[]>();
        internal List<Vertex> Points { get; } = new List<Vertex>();

        public void AddTriangle(Point3D a, Point3D b, Point3D c) => Triangles.Add(new[] { V(a, null), V(b, null), V(c, null) });
        public void AddPoint(Point3D p, Color color = null) => Points.Add(V(p, color));

        static Vertex V(Point3D p, Color c) => new Vertex { Position = p, Color = c };

        public PrimitiveTypes PrimitiveTypes =>
            (Triangles.Count > 0 ? PrimitiveTypes.Triangles : 0) | (Points.Count > 0 ? PrimitiveTypes.Points : 0);

        public int PrimitiveCount => Triangles.Count + Points.Count;
        public int FragmentCount => PrimitiveCount > 0 ? 1 : 0;

        internal IEnumerable<Point3D> WorldPositions() =>
            Triangles.SelectMany(t => t).Concat(Points).Select(v => ActiveTransform.Apply(v.Position));
    }

    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r; G = g; B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3D Multiply(double factor) => new Vector3D(X * factor, Y * factor, Z * factor);
    }

    public class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min; Max = max;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    }

    /// <summary>Row-major 3x3 matrix; points are row vectors (p * Linear + Translation).</summary>
    public class Matrix3
    {
        readonly double[,] m = new double[3, 3];

        public Matrix3(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
        {
            m[0, 0] = m11; m[0, 1] = m12; m[0, 2] = m13;
            m[1, 0] = m21; m[1, 1] = m22; m[1, 2] = m23;
            m[2, 0] = m31; m[2, 1] = m32; m[2, 2] = m33;
        }

        public double Get(int row, int column) => m[row, column];

        public double Determinant() =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
    }

    public class Transform3D
    {
        public Transform3D(Matrix3 linear, Vector3D translation)
        {
            Linear = linear; Translation = translation;
        }

        public static Transform3D Identity => new Transform3D(new Matrix3(1, 0, 0, 0, 1, 0, 0, 0, 1), new Vector3D(0, 0, 0));

        public Matrix3 Linear { get; }
        public Vector3D Translation { get; }

        internal Point3D Apply(Point3D p) => new Point3D(
            p.X * Linear.Get(0, 0) + p.Y * Linear.Get(1, 0) + p.Z * Linear.Get(2, 0) + Translation.X,
            p.X * Linear.Get(0, 1) + p.Y * Linear.Get(1, 1) + p.Z * Linear.Get(2, 1) + Translation.Y,
            p.X * Linear.Get(0, 2) + p.Y * Linear.Get(1, 2) + p.Z * Linear.Get(2, 2) + Translation.Z);
    }
}
