// Stand-in for SlimDX (managed DirectX), which does not load on Linux.
namespace SlimDX
{
	public struct Vector3
	{
		public float X, Y, Z;
		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	}
}
