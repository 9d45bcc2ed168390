namespace Calbedex.Shared.Geometry2D
{
	public static class Tools2D
	{
		static double Det(double a, double b, double c, double d)
		{
			return a * d - b * c;
		}

		/// <summary>
		/// Intersection of the infinite lines through a0-a1 and b0-b1 (parallel lines give non-finite coordinates).
		/// </summary>
		public static Double2 LineLineIntersect(Double2 a0, Double2 a1, Double2 b0, Double2 b1)
		{
			double da = Det(a0.X, a0.Y, a1.X, a1.Y);
			double db = Det(b0.X, b0.Y, b1.X, b1.Y);
			double den = Det(a0.X - a1.X, a0.Y - a1.Y, b0.X - b1.X, b0.Y - b1.Y);
			return new Double2(Det(da, a0.X - a1.X, db, b0.X - b1.X) / den, Det(da, a0.Y - a1.Y, db, b0.Y - b1.Y) / den);
		}
	}
}
