using System;
using System.Globalization;

namespace Calbedex.Shared.Geometry2D
{
	/// <summary>
	/// Double precision 2D vector.
	/// </summary>
	public struct Double2 : IEquatable<Double2>
	{
		public double X, Y;

		public Double2(double x, double y)
		{
			X = x; Y = y;
		}

		public static Double2 operator +(Double2 a, Double2 b) { return new Double2(a.X + b.X, a.Y + b.Y); }
		public static Double2 operator -(Double2 a, Double2 b) { return new Double2(a.X - b.X, a.Y - b.Y); }
		public static Double2 operator *(Double2 a, double s) { return new Double2(a.X * s, a.Y * s); }
		public static bool operator ==(Double2 a, Double2 b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Double2 a, Double2 b) { return !(a == b); }

		public bool Equals(Double2 other) { return this == other; }
		public override bool Equals(object obj) { return obj is Double2 && this == (Double2)obj; }
		public override int GetHashCode() { unchecked { return (X + 0.0).GetHashCode() * 397 ^ (Y + 0.0).GetHashCode(); } }

		public static double Dot(Double2 a, Double2 b) { return a.X * b.X + a.Y * b.Y; }
		public double Dot(Double2 b) { return Dot(this, b); }

		public double Length() { return Math.Sqrt(X * X + Y * Y); }
		public double Dist(Double2 b) { return (this - b).Length(); }

		/// <summary>Unit vector of the same direction; the zero vector stays zero.</summary>
		public static Double2 Normalize(Double2 a)
		{
			double len = a.Length();
			return len > 0 ? a * (1.0 / len) : a;
		}

		/// <summary>"x y" with invariant numbers, as the XML attributes hold it.</summary>
		public static Double2 Parse(string s)
		{
			string[] p = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			return new Double2(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture));
		}
	}
}
