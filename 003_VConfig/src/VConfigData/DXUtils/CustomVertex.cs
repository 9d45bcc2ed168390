/*
 * Defines plain vertex layouts for SlimDX geometry: position with normal and texture coordinates,
 * position with normal, and position with a packed integer colour. Each struct stores its
 * components as separate public float fields, so the declaration order is the in-memory order. The
 * Vector3 properties only pack or unpack those fields.
 */
using SlimDX;

namespace VConfigData.DXUtils
{
	public class CustomVertex
	{
		// Custom vertex with position, normal and texture
		public struct PositionNormalTextured
		{
			public float X, Y, Z;
			public float Nx, Ny, Nz;
			public float Tu, Tv;

			public PositionNormalTextured(Vector3 pos, Vector3 nor, float u, float v) {
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
				Nx = nor.X;
				Ny = nor.Y;
				Nz = nor.Z;
				Tu = u;
				Tv = v;
			}
			/// <summary>
			/// Delegates to the full constructor with texture coordinates (0, 0).
			/// </summary>
			public PositionNormalTextured(Vector3 pos, Vector3 nor) : this(pos, nor, 0, 0) { }
			public PositionNormalTextured(float xvalue, float yvalue, float zvalue, float nxvalue, float nyvalue, float nzvalue,float u, float v) {
				X = xvalue;
				Y = yvalue;
				Z = zvalue;
				Nx = nxvalue;
				Ny = nyvalue;
				Nz = nzvalue;
				Tu = u;
				Tv = v;
			}

			// Property
			public Vector3 Position
			{
				// Builds a new Vector3 on each read, so changing the returned vector leaves the
				// vertex unchanged; assign through the setter instead.
				get { return new Vector3(X, Y, Z); }
				set { X = value.X; Y = value.Y; Z = value.Z; }
			}
			public Vector3 Normal
			{
				get { return new Vector3(Nx, Ny, Nz); }
				set { Nx = value.X; Ny = value.Y; Nz = value.Z; }
			}
		}

		public struct PositionNormal
		{
			public float X, Y, Z;
			public float Nx, Ny, Nz;

			// Constructors
			public PositionNormal(Vector3 pos, Vector3 nor) 
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
				Nx = nor.X;
				Ny = nor.Y;
				Nz = nor.Z;
			}
			public Vector3 Position
			{
				get { return new Vector3(X, Y, Z); }
				set { X = value.X; Y = value.Y; Z = value.Z; }
			}
			public Vector3 Normal
			{
				get { return new Vector3(Nx, Ny, Nz); }
				set { Nx = value.X; Ny = value.Y; Nz = value.Z; }
			}
		}

		public struct PositionColored
		{
			public float X, Y, Z;
			/// <summary>
			/// Colour is kept as one packed int, with no conversion done here.
			/// </summary>
			public int Color;

			public PositionColored(float xvalue, float yvalue, float zvalue, int c)
			{
				X = xvalue;
				Y = yvalue;
				Z = zvalue;
				Color = c;
			}
			public PositionColored(Vector3 pos, int c)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
				Color = c;
			}
			public Vector3 Position
			{
				get { return new Vector3(X, Y, Z); }
				set { X = value.X; Y = value.Y; Z = value.Z; }
			}
		}
	}
}
