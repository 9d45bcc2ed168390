namespace Calbedex.Shared.Geometry2D
{
	/// <summary>
	/// Axis aligned 2D bounds, empty until the first Update.
	/// </summary>
	public class AABS
	{
		public Double2 Min = new Double2(double.MaxValue, double.MaxValue);
		public Double2 Max = new Double2(double.MinValue, double.MinValue);

		public void Update(Double2 p)
		{
			if (p.X < Min.X) Min.X = p.X;
			if (p.Y < Min.Y) Min.Y = p.Y;
			if (p.X > Max.X) Max.X = p.X;
			if (p.Y > Max.Y) Max.Y = p.Y;
		}

		public Double2 Size
		{
			get { return Max - Min; }
		}
	}
}
