using System;
using System.Globalization;

namespace Calbedex.Shared.Geometry3D
{
	/// <summary>
	/// Double precision 3D vector; equal coordinates give equal hash codes, so it can key a dictionary.
	/// </summary>
	public struct Double3 : IEquatable<Double3>
	{
		public double X, Y, Z;

		public static readonly Double3 Zero = new Double3(0, 0, 0);

		public Double3(double x, double y, double z)
		{
			X = x; Y = y; Z = z;
		}

		public static Double3 operator +(Double3 a, Double3 b) { return new Double3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Double3 operator -(Double3 a, Double3 b) { return new Double3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Double3 operator -(Double3 a) { return new Double3(-a.X, -a.Y, -a.Z); }
		public static Double3 operator *(Double3 a, double s) { return new Double3(a.X * s, a.Y * s, a.Z * s); }
		public static Double3 operator *(double s, Double3 a) { return new Double3(a.X * s, a.Y * s, a.Z * s); }
		public static bool operator ==(Double3 a, Double3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Double3 a, Double3 b) { return !(a == b); }

		public bool Equals(Double3 other) { return this == other; }
		public override bool Equals(object obj) { return obj is Double3 && this == (Double3)obj; }
		public override int GetHashCode()
		{
			// + 0.0 turns -0.0 into 0.0, which == counts as equal
			unchecked { return ((X + 0.0).GetHashCode() * 397 ^ (Y + 0.0).GetHashCode()) * 397 ^ (Z + 0.0).GetHashCode(); }
		}

		public static double Dot(Double3 a, Double3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		public double Dot(Double3 b) { return Dot(this, b); }

		public static Double3 Cross(Double3 a, Double3 b)
		{
			return new Double3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		}

		public double LengthSq() { return X * X + Y * Y + Z * Z; }
		public double Length() { return Math.Sqrt(LengthSq()); }
		public double Dist(Double3 b) { return (this - b).Length(); }

		/// <summary>Unit vector of the same direction; the zero vector stays zero.</summary>
		public static Double3 Normalize(Double3 a)
		{
			double len = a.Length();
			return len > 0 ? a * (1.0 / len) : a;
		}
		/// <summary>Makes this vector unit length in place; returns the result.</summary>
		public Double3 Normalize()
		{
			this = Normalize(this);
			return this;
		}

		/// <summary>"x y z" with invariant numbers, as ToString writes it.</summary>
		public static Double3 Parse(string s)
		{
			string[] p = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			return new Double3(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture));
		}

		public override string ToString() { return ToString("R"); }

		public string ToString(string format)
		{
			return X.ToString(format, CultureInfo.InvariantCulture) + " " + Y.ToString(format, CultureInfo.InvariantCulture) + " " + Z.ToString(format, CultureInfo.InvariantCulture);
		}
	}
}
