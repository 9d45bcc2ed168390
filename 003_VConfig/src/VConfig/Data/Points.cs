using System;
using SlimDX;

namespace VConfig.Data
{
	/// <summary>
	/// A point or vector in the plane.
	/// </summary>
	public struct Point2D
	{
		public float X;
		public float Y;

		public Point2D(float x, float y)
		{
			X = x;
			Y = y;
		}

		public float Length()
		{
			return (float)Math.Sqrt(X * X + Y * Y);
		}

		public void Normalize()
		{
			float l = Length();
			if (l > 0)
			{
				X /= l;
				Y /= l;
			}
		}

		public static float Dot(Point2D a, Point2D b) { return a.X * b.X + a.Y * b.Y; }
		public static Point2D operator -(Point2D a, Point2D b) { return new Point2D(a.X - b.X, a.Y - b.Y); }
		public static Point2D operator -(Point2D a) { return new Point2D(-a.X, -a.Y); }
		public static Point2D operator *(Point2D a, float f) { return new Point2D(a.X * f, a.Y * f); }
		public static bool operator ==(Point2D a, Point2D b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Point2D a, Point2D b) { return !(a == b); }
		public override bool Equals(object obj) { return obj is Point2D && this == (Point2D)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 31); }
		public override string ToString() { return "(" + X.ToString(DB.nfi) + "," + Y.ToString(DB.nfi) + ")"; }
	}

	/// <summary>
	/// A point or vector in space.
	/// </summary>
	public struct Point3D
	{
		public float X;
		public float Y;
		public float Z;

		public Point3D(double x, double y, double z)
		{
			X = (float)x;
			Y = (float)y;
			Z = (float)z;
		}

		public Point3D(Vector3 v) : this(v.X, v.Y, v.Z) { }

		public Vector3 ToVector3()
		{
			return new Vector3(X, Y, Z);
		}

		public static Point3D operator +(Point3D a, Point3D b) { return new Point3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Point3D operator *(Point3D a, float f) { return new Point3D(a.X * f, a.Y * f, a.Z * f); }
		public override string ToString() { return "(" + X.ToString(DB.nfi) + "," + Y.ToString(DB.nfi) + "," + Z.ToString(DB.nfi) + ")"; }
	}
}
