// Stand-in for SlimDX (managed DirectX), which does not run on Linux: the math types, computed for real (row vectors, v' = v * M, as D3DX).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SlimDX
{
	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Vector2 : IEquatable<Vector2>
	{
		public float X, Y;
		public Vector2(float value) { X = Y = value; }
		public Vector2(float x, float y) { X = x; Y = y; }
		public static Vector2 Zero { get { return new Vector2(); } }
		public static int SizeInBytes { get { return 8; } }
		public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }
		public float LengthSquared() { return X * X + Y * Y; }
		public void Normalize() { this = Normalize(this); }
		public static Vector2 Normalize(Vector2 v) { float l = v.Length(); return l == 0 ? v : v * (1 / l); }
		public static float Dot(Vector2 a, Vector2 b) { return a.X * b.X + a.Y * b.Y; }
		public static float Distance(Vector2 a, Vector2 b) { return (a - b).Length(); }
		public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { return a + (b - a) * t; }
		public static Vector2 Minimize(Vector2 a, Vector2 b) { return new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)); }
		public static Vector2 Maximize(Vector2 a, Vector2 b) { return new Vector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
		public static Vector2 TransformCoordinate(Vector2 v, Matrix m)
		{
			Vector4 r = Vector4.Transform(new Vector4(v.X, v.Y, 0, 1), m);
			return new Vector2(r.X / r.W, r.Y / r.W);
		}
		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
		public static Vector2 operator -(Vector2 a) { return new Vector2(-a.X, -a.Y); }
		public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
		public static Vector2 operator *(float s, Vector2 a) { return a * s; }
		public static Vector2 operator /(Vector2 a, float s) { return new Vector2(a.X / s, a.Y / s); }
		public static bool operator ==(Vector2 a, Vector2 b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
		public bool Equals(Vector2 o) { return this == o; }
		public override bool Equals(object o) { return o is Vector2 && this == (Vector2)o; }
		public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1}", X, Y); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Vector3 : IEquatable<Vector3>
	{
		public float X, Y, Z;
		public Vector3(float value) { X = Y = Z = value; }
		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
		public Vector3(Vector2 v, float z) { X = v.X; Y = v.Y; Z = z; }
		public static Vector3 Zero { get { return new Vector3(); } }
		public static Vector3 UnitX { get { return new Vector3(1, 0, 0); } }
		public static Vector3 UnitY { get { return new Vector3(0, 1, 0); } }
		public static Vector3 UnitZ { get { return new Vector3(0, 0, 1); } }
		public static int SizeInBytes { get { return 12; } }
		public float this[int i]
		{
			get { return i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new ArgumentOutOfRangeException("index"); }
			set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else throw new ArgumentOutOfRangeException("index"); }
		}
		public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
		public float LengthSquared() { return X * X + Y * Y + Z * Z; }
		public void Normalize() { this = Normalize(this); }
		public static Vector3 Normalize(Vector3 v) { float l = v.Length(); return l == 0 ? v : v * (1 / l); }
		public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
		public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }
		public static Vector3 Add(Vector3 a, Vector3 b) { return a + b; }
		public static Vector3 Multiply(Vector3 a, float s) { return a * s; }
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }
		public static Vector3 Minimize(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)); }
		public static Vector3 Maximize(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)); }
		public static Vector4 Transform(Vector3 v, Matrix m) { return Vector4.Transform(new Vector4(v, 1), m); }
		public static Vector3 Transform(Vector3 v, Quaternion q) { return TransformNormal(v, Matrix.RotationQuaternion(q)); }
		public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
		{
			Vector4 r = Transform(v, m);
			return new Vector3(r.X / r.W, r.Y / r.W, r.Z / r.W);
		}
		public static Vector3[] TransformCoordinate(Vector3[] coordinates, ref Matrix m)
		{
			Vector3[] r = new Vector3[coordinates.Length];
			for (int i = 0; i < r.Length; i++) r[i] = TransformCoordinate(coordinates[i], m);
			return r;
		}
		public static Vector3 TransformNormal(Vector3 v, Matrix m)
		{
			return new Vector3(v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31, v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32, v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
		}
		public static Vector3[] TransformNormal(Vector3[] normals, ref Matrix m)
		{
			Vector3[] r = new Vector3[normals.Length];
			for (int i = 0; i < r.Length; i++) r[i] = TransformNormal(normals[i], m);
			return r;
		}
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
		public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
		public static Vector3 operator *(float s, Vector3 a) { return a * s; }
		public static Vector3 operator /(Vector3 a, float s) { return new Vector3(a.X / s, a.Y / s, a.Z / s); }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public bool Equals(Vector3 o) { return this == o; }
		public override bool Equals(object o) { return o is Vector3 && this == (Vector3)o; }
		public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2}", X, Y, Z); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Vector4 : IEquatable<Vector4>
	{
		public float X, Y, Z, W;
		public Vector4(float value) { X = Y = Z = W = value; }
		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
		public Vector4(Vector2 v, float z, float w) { X = v.X; Y = v.Y; Z = z; W = w; }
		public Vector4(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }
		public static Vector4 Zero { get { return new Vector4(); } }
		public static int SizeInBytes { get { return 16; } }
		public float Length() { return (float)Math.Sqrt(LengthSquared()); }
		public float LengthSquared() { return X * X + Y * Y + Z * Z + W * W; }
		public void Normalize() { float l = Length(); if (l != 0) this = this * (1 / l); }
		public static float Dot(Vector4 a, Vector4 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W; }
		public static Vector4 Lerp(Vector4 a, Vector4 b, float t) { return a + (b - a) * t; }
		public static Vector4 Transform(Vector4 v, Matrix m)
		{
			return new Vector4(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + v.W * m.M41,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + v.W * m.M42,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + v.W * m.M43,
				v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + v.W * m.M44);
		}
		public static Vector4 operator +(Vector4 a, Vector4 b) { return new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W); }
		public static Vector4 operator -(Vector4 a, Vector4 b) { return new Vector4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W); }
		public static Vector4 operator -(Vector4 a) { return new Vector4(-a.X, -a.Y, -a.Z, -a.W); }
		public static Vector4 operator *(Vector4 a, float s) { return new Vector4(a.X * s, a.Y * s, a.Z * s, a.W * s); }
		public static Vector4 operator *(float s, Vector4 a) { return a * s; }
		public static Vector4 operator /(Vector4 a, float s) { return new Vector4(a.X / s, a.Y / s, a.Z / s, a.W / s); }
		public static bool operator ==(Vector4 a, Vector4 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=(Vector4 a, Vector4 b) { return !(a == b); }
		public bool Equals(Vector4 o) { return this == o; }
		public override bool Equals(object o) { return o is Vector4 && this == (Vector4)o; }
		public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2} W:{3}", X, Y, Z, W); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Matrix : IEquatable<Matrix>
	{
		public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

		public static Matrix Identity { get { return new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 }; } }

		public float this[int row, int column]
		{
			get { unsafe { fixed (float* p = &M11) return p[Check(row) * 4 + Check(column)]; } }
			set { unsafe { fixed (float* p = &M11) p[Check(row) * 4 + Check(column)] = value; } }
		}
		static int Check(int i) { if (i < 0 || i > 3) throw new ArgumentOutOfRangeException(); return i; }

		public float Determinant()
		{
			float a = M33 * M44 - M34 * M43, b = M32 * M44 - M34 * M42, c = M32 * M43 - M33 * M42;
			float d = M31 * M44 - M34 * M41, e = M31 * M43 - M33 * M41, f = M31 * M42 - M32 * M41;
			return M11 * (M22 * a - M23 * b + M24 * c) - M12 * (M21 * a - M23 * d + M24 * e)
				+ M13 * (M21 * b - M22 * d + M24 * f) - M14 * (M21 * c - M22 * e + M23 * f);
		}

		public void Invert() { this = Invert(this); }

		// General inverse by cofactors (adjugate / determinant), computed in double.
		public static Matrix Invert(Matrix m)
		{
			double[] a = m.ToArray(), inv = new double[16];
			for (int r = 0; r < 4; r++)
				for (int c = 0; c < 4; c++)
				{
					double[] s = new double[9];
					int k = 0;
					for (int i = 0; i < 4; i++)
						for (int j = 0; j < 4; j++)
							if (i != r && j != c) s[k++] = a[i * 4 + j];
					double minor = s[0] * (s[4] * s[8] - s[5] * s[7]) - s[1] * (s[3] * s[8] - s[5] * s[6]) + s[2] * (s[3] * s[7] - s[4] * s[6]);
					inv[c * 4 + r] = ((r + c) % 2 == 0 ? 1 : -1) * minor;
				}
			double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
			Matrix res = new Matrix();
			for (int i = 0; i < 16; i++) res[i / 4, i % 4] = (float)(inv[i] / det);
			return res;
		}
		public static void Invert(ref Matrix m, out Matrix result) { result = Invert(m); }

		double[] ToArray()
		{
			double[] r = new double[16];
			for (int i = 0; i < 16; i++) r[i] = this[i / 4, i % 4];
			return r;
		}

		public static Matrix Transpose(Matrix m)
		{
			Matrix r = new Matrix();
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++) r[i, j] = m[j, i];
			return r;
		}

		public static Matrix Multiply(Matrix a, Matrix b)
		{
			Matrix r = new Matrix();
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
			return r;
		}
		public static void Multiply(ref Matrix a, ref Matrix b, out Matrix result) { result = Multiply(a, b); }

		public static Matrix Translation(float x, float y, float z) { Matrix m = Identity; m.M41 = x; m.M42 = y; m.M43 = z; return m; }
		public static Matrix Translation(Vector3 v) { return Translation(v.X, v.Y, v.Z); }
		public static Matrix Scaling(float x, float y, float z) { return new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1 }; }
		public static Matrix Scaling(Vector3 v) { return Scaling(v.X, v.Y, v.Z); }

		public static Matrix RotationY(float angle)
		{
			float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
			Matrix m = Identity; m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c; return m;
		}
		public static Matrix RotationZ(float angle)
		{
			float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
			Matrix m = Identity; m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c; return m;
		}
		public static Matrix RotationQuaternion(Quaternion q)
		{
			float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X, yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
			Matrix m = Identity;
			m.M11 = 1 - 2 * (yy + zz); m.M12 = 2 * (xy + zw); m.M13 = 2 * (zx - yw);
			m.M21 = 2 * (xy - zw); m.M22 = 1 - 2 * (zz + xx); m.M23 = 2 * (yz + xw);
			m.M31 = 2 * (zx + yw); m.M32 = 2 * (yz - xw); m.M33 = 1 - 2 * (yy + xx);
			return m;
		}

		static Matrix View(Vector3 eye, Vector3 zaxis, Vector3 up)
		{
			Vector3 x = Vector3.Normalize(Vector3.Cross(up, zaxis)), y = Vector3.Cross(zaxis, x);
			return new Matrix
			{
				M11 = x.X, M12 = y.X, M13 = zaxis.X,
				M21 = x.Y, M22 = y.Y, M23 = zaxis.Y,
				M31 = x.Z, M32 = y.Z, M33 = zaxis.Z,
				M41 = -Vector3.Dot(x, eye), M42 = -Vector3.Dot(y, eye), M43 = -Vector3.Dot(zaxis, eye), M44 = 1
			};
		}
		public static Matrix LookAtRH(Vector3 eye, Vector3 target, Vector3 up) { return View(eye, Vector3.Normalize(eye - target), up); }
		public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up) { return View(eye, Vector3.Normalize(target - eye), up); }

		public static Matrix PerspectiveOffCenterRH(float left, float right, float bottom, float top, float znear, float zfar)
		{
			return new Matrix
			{
				M11 = 2 * znear / (right - left), M22 = 2 * znear / (top - bottom),
				M31 = (left + right) / (right - left), M32 = (top + bottom) / (top - bottom), M33 = zfar / (znear - zfar), M34 = -1,
				M43 = znear * zfar / (znear - zfar)
			};
		}
		public static Matrix PerspectiveFovRH(float fov, float aspect, float znear, float zfar)
		{
			float h = znear * (float)Math.Tan(fov / 2), w = h * aspect;
			return PerspectiveOffCenterRH(-w, w, -h, h, znear, zfar);
		}
		public static Matrix OrthoOffCenterRH(float left, float right, float bottom, float top, float znear, float zfar)
		{
			return new Matrix
			{
				M11 = 2 / (right - left), M22 = 2 / (top - bottom), M33 = 1 / (znear - zfar),
				M41 = (left + right) / (left - right), M42 = (top + bottom) / (bottom - top), M43 = znear / (znear - zfar), M44 = 1
			};
		}
		public static Matrix OrthoRH(float width, float height, float znear, float zfar)
		{
			return OrthoOffCenterRH(-width / 2, width / 2, -height / 2, height / 2, znear, zfar);
		}

		public static Matrix operator *(Matrix a, Matrix b) { return Multiply(a, b); }
		public static Matrix operator *(Matrix a, float s) { Matrix r = new Matrix(); for (int i = 0; i < 16; i++) r[i / 4, i % 4] = a[i / 4, i % 4] * s; return r; }
		public static Matrix operator +(Matrix a, Matrix b) { Matrix r = new Matrix(); for (int i = 0; i < 16; i++) r[i / 4, i % 4] = a[i / 4, i % 4] + b[i / 4, i % 4]; return r; }
		public static Matrix operator -(Matrix a, Matrix b) { return a + b * -1; }
		public static bool operator ==(Matrix a, Matrix b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
		public static bool operator !=(Matrix a, Matrix b) { return !(a == b); }
		public bool Equals(Matrix o) { return this == o; }
		public override bool Equals(object o) { return o is Matrix && this == (Matrix)o; }
		public override int GetHashCode() { int h = 0; for (int i = 0; i < 16; i++) h += this[i / 4, i % 4].GetHashCode(); return h; }
		public override string ToString()
		{
			return string.Format(CultureInfo.CurrentCulture, "[[M11:{0} M12:{1} M13:{2} M14:{3}] [M21:{4} M22:{5} M23:{6} M24:{7}] [M31:{8} M32:{9} M33:{10} M34:{11}] [M41:{12} M42:{13} M43:{14} M44:{15}]]",
				M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
		}
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Quaternion : IEquatable<Quaternion>
	{
		public float X, Y, Z, W;
		public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
		public Quaternion(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }
		public static Quaternion Identity { get { return new Quaternion(0, 0, 0, 1); } }
		// As D3DXQuaternionToAxisAngle: the vector part as it is, and twice the arc cosine of W.
		public Vector3 Axis { get { return new Vector3(X, Y, Z); } }
		public float Angle { get { return X * X + Y * Y + Z * Z < 1e-12f ? 0 : (float)(2 * Math.Acos(Math.Max(-1, Math.Min(1, W)))); } }
		public float Length() { return (float)Math.Sqrt(LengthSquared()); }
		public float LengthSquared() { return X * X + Y * Y + Z * Z + W * W; }
		public void Normalize() { this = Normalize(this); }
		public void Invert() { this = Invert(this); }
		public static Quaternion Normalize(Quaternion q) { float l = q.Length(); return l == 0 ? q : new Quaternion(q.X / l, q.Y / l, q.Z / l, q.W / l); }
		public static Quaternion Invert(Quaternion q) { float l = q.LengthSquared(); return new Quaternion(-q.X / l, -q.Y / l, -q.Z / l, q.W / l); }
		public static float Dot(Quaternion a, Quaternion b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W; }
		// As D3DXQuaternionMultiply: the rotation of a followed by that of b.
		public static Quaternion Multiply(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				b.W * a.X + b.X * a.W + b.Y * a.Z - b.Z * a.Y,
				b.W * a.Y - b.X * a.Z + b.Y * a.W + b.Z * a.X,
				b.W * a.Z + b.X * a.Y - b.Y * a.X + b.Z * a.W,
				b.W * a.W - b.X * a.X - b.Y * a.Y - b.Z * a.Z);
		}
		public static Quaternion RotationAxis(Vector3 axis, float angle)
		{
			Vector3 n = Vector3.Normalize(axis);
			float s = (float)Math.Sin(angle / 2);
			return new Quaternion(n * s, (float)Math.Cos(angle / 2));
		}
		public static Quaternion RotationMatrix(Matrix m)
		{
			float tr = m.M11 + m.M22 + m.M33;
			if (tr > 0)
			{
				float s = (float)Math.Sqrt(tr + 1), h = 0.5f / s;
				return new Quaternion((m.M23 - m.M32) * h, (m.M31 - m.M13) * h, (m.M12 - m.M21) * h, s * 0.5f);
			}
			if (m.M11 >= m.M22 && m.M11 >= m.M33)
			{
				float s = (float)Math.Sqrt(1 + m.M11 - m.M22 - m.M33), h = 0.5f / s;
				return new Quaternion(0.5f * s, (m.M12 + m.M21) * h, (m.M13 + m.M31) * h, (m.M23 - m.M32) * h);
			}
			if (m.M22 > m.M33)
			{
				float s = (float)Math.Sqrt(1 + m.M22 - m.M11 - m.M33), h = 0.5f / s;
				return new Quaternion((m.M21 + m.M12) * h, 0.5f * s, (m.M32 + m.M23) * h, (m.M31 - m.M13) * h);
			}
			float s3 = (float)Math.Sqrt(1 + m.M33 - m.M11 - m.M22), h3 = 0.5f / s3;
			return new Quaternion((m.M31 + m.M13) * h3, (m.M32 + m.M23) * h3, 0.5f * s3, (m.M12 - m.M21) * h3);
		}
		public static Quaternion operator *(Quaternion a, Quaternion b) { return Multiply(a, b); }
		public static bool operator ==(Quaternion a, Quaternion b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }
		public bool Equals(Quaternion o) { return this == o; }
		public override bool Equals(object o) { return o is Quaternion && this == (Quaternion)o; }
		public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2} W:{3}", X, Y, Z, W); }
	}

	public enum PlaneIntersectionType { Back, Front, Intersecting }

	// The points p with Dot(Normal, p) + D == 0.
	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Plane : IEquatable<Plane>
	{
		public Vector3 Normal;
		public float D;
		public Plane(float a, float b, float c, float d) { Normal = new Vector3(a, b, c); D = d; }
		public Plane(Vector3 normal, float d) { Normal = normal; D = d; }
		public Plane(Vector3 point, Vector3 normal) { Normal = normal; D = -Vector3.Dot(normal, point); }
		public Plane(Vector4 v) { Normal = new Vector3(v.X, v.Y, v.Z); D = v.W; }
		public Plane(Vector3 p1, Vector3 p2, Vector3 p3) : this(p1, Vector3.Normalize(Vector3.Cross(p2 - p1, p3 - p1))) { }
		public void Normalize() { this = Normalize(this); }
		public static Plane Normalize(Plane p) { float l = p.Normal.Length(); return l == 0 ? p : new Plane(p.Normal / l, p.D / l); }
		public static float Dot(Plane p, Vector4 v) { return Vector3.Dot(p.Normal, new Vector3(v.X, v.Y, v.Z)) + p.D * v.W; }
		public static float DotCoordinate(Plane p, Vector3 v) { return Vector3.Dot(p.Normal, v) + p.D; }
		// The plane that holds the points of p moved by m.
		public static Plane Transform(Plane p, Matrix m)
		{
			Matrix i = Matrix.Invert(m);
			float x = p.Normal.X, y = p.Normal.Y, z = p.Normal.Z, d = p.D;
			return new Plane(
				x * i.M11 + y * i.M12 + z * i.M13 + d * i.M14,
				x * i.M21 + y * i.M22 + z * i.M23 + d * i.M24,
				x * i.M31 + y * i.M32 + z * i.M33 + d * i.M34,
				x * i.M41 + y * i.M42 + z * i.M43 + d * i.M44);
		}
		// As D3DXPlaneIntersectLine: where the line through start and end meets the plane; false if parallel.
		public static bool Intersects(Plane p, Vector3 start, Vector3 end, out Vector3 intersectPoint)
		{
			Vector3 dir = end - start;
			float den = Vector3.Dot(p.Normal, dir);
			if (den == 0) { intersectPoint = new Vector3(); return false; }
			intersectPoint = start - dir * (DotCoordinate(p, start) / den);
			return true;
		}
		public static PlaneIntersectionType Intersects(Plane p, BoundingBox box)
		{
			Vector3 min, max;
			min.X = p.Normal.X >= 0 ? box.Minimum.X : box.Maximum.X; max.X = p.Normal.X >= 0 ? box.Maximum.X : box.Minimum.X;
			min.Y = p.Normal.Y >= 0 ? box.Minimum.Y : box.Maximum.Y; max.Y = p.Normal.Y >= 0 ? box.Maximum.Y : box.Minimum.Y;
			min.Z = p.Normal.Z >= 0 ? box.Minimum.Z : box.Maximum.Z; max.Z = p.Normal.Z >= 0 ? box.Maximum.Z : box.Minimum.Z;
			if (DotCoordinate(p, min) > 0) return PlaneIntersectionType.Front;
			if (DotCoordinate(p, max) < 0) return PlaneIntersectionType.Back;
			return PlaneIntersectionType.Intersecting;
		}
		public static PlaneIntersectionType Intersects(Plane p, BoundingSphere sphere)
		{
			float d = DotCoordinate(p, sphere.Center);
			return d > sphere.Radius ? PlaneIntersectionType.Front : d < -sphere.Radius ? PlaneIntersectionType.Back : PlaneIntersectionType.Intersecting;
		}
		public static bool operator ==(Plane a, Plane b) { return a.Normal == b.Normal && a.D == b.D; }
		public static bool operator !=(Plane a, Plane b) { return !(a == b); }
		public bool Equals(Plane o) { return this == o; }
		public override bool Equals(object o) { return o is Plane && this == (Plane)o; }
		public override int GetHashCode() { return Normal.GetHashCode() + D.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "Normal:{0} D:{1}", Normal, D); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Ray : IEquatable<Ray>
	{
		public Vector3 Position, Direction;
		public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }
		public static bool Intersects(Ray ray, Plane plane, out float distance)
		{
			float den = Vector3.Dot(plane.Normal, ray.Direction);
			distance = 0;
			if (Math.Abs(den) < 1e-12f) return false;
			distance = -Plane.DotCoordinate(plane, ray.Position) / den;
			if (distance < 0) { distance = 0; return false; }
			return true;
		}
		// Slab test; distance is 0 when the ray starts inside.
		public static bool Intersects(Ray ray, BoundingBox box, out float distance)
		{
			float tmin = 0, tmax = float.MaxValue;
			distance = 0;
			for (int i = 0; i < 3; i++)
			{
				float o = ray.Position[i], d = ray.Direction[i], lo = box.Minimum[i], hi = box.Maximum[i];
				if (Math.Abs(d) < 1e-12f) { if (o < lo || o > hi) return false; continue; }
				float t1 = (lo - o) / d, t2 = (hi - o) / d;
				if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
				tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
				if (tmin > tmax) return false;
			}
			distance = tmin;
			return true;
		}
		public static bool Intersects(Ray ray, BoundingSphere sphere, out float distance)
		{
			Vector3 m = ray.Position - sphere.Center;
			float a = ray.Direction.LengthSquared(), b = Vector3.Dot(m, ray.Direction), c = m.LengthSquared() - sphere.Radius * sphere.Radius;
			distance = 0;
			if (c > 0 && b > 0) return false;
			float disc = b * b - a * c;
			if (disc < 0) return false;
			distance = Math.Max(0, (-b - (float)Math.Sqrt(disc)) / a);
			return true;
		}
		// Moeller-Trumbore; distance along Direction to the triangle.
		public static bool Intersects(Ray ray, Vector3 v1, Vector3 v2, Vector3 v3, out float distance)
		{
			distance = 0;
			Vector3 e1 = v2 - v1, e2 = v3 - v1, p = Vector3.Cross(ray.Direction, e2);
			float det = Vector3.Dot(e1, p);
			if (Math.Abs(det) < 1e-12f) return false;
			Vector3 s = ray.Position - v1;
			float u = Vector3.Dot(s, p) / det;
			if (u < 0 || u > 1) return false;
			Vector3 q = Vector3.Cross(s, e1);
			float v = Vector3.Dot(ray.Direction, q) / det;
			if (v < 0 || u + v > 1) return false;
			float t = Vector3.Dot(e2, q) / det;
			if (t < 0) return false;
			distance = t;
			return true;
		}
		public static bool operator ==(Ray a, Ray b) { return a.Position == b.Position && a.Direction == b.Direction; }
		public static bool operator !=(Ray a, Ray b) { return !(a == b); }
		public bool Equals(Ray o) { return this == o; }
		public override bool Equals(object o) { return o is Ray && this == (Ray)o; }
		public override int GetHashCode() { return Position.GetHashCode() + Direction.GetHashCode(); }
	}

	public enum ContainmentType { Disjoint, Contains, Intersects }

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct BoundingBox : IEquatable<BoundingBox>
	{
		public Vector3 Minimum, Maximum;
		public BoundingBox(Vector3 minimum, Vector3 maximum) { Minimum = minimum; Maximum = maximum; }
		public Vector3[] GetCorners()
		{
			Vector3 a = Minimum, b = Maximum;
			return new[] { new Vector3(a.X, b.Y, b.Z), new Vector3(b.X, b.Y, b.Z), new Vector3(b.X, a.Y, b.Z), new Vector3(a.X, a.Y, b.Z),
				new Vector3(a.X, b.Y, a.Z), new Vector3(b.X, b.Y, a.Z), new Vector3(b.X, a.Y, a.Z), new Vector3(a.X, a.Y, a.Z) };
		}
		public static BoundingBox FromPoints(IEnumerable<Vector3> points)
		{
			Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);
			foreach (Vector3 p in points) { min = Vector3.Minimize(min, p); max = Vector3.Maximize(max, p); }
			return new BoundingBox(min, max);
		}
		public static bool Intersects(BoundingBox a, BoundingBox b)
		{
			return a.Maximum.X >= b.Minimum.X && a.Minimum.X <= b.Maximum.X && a.Maximum.Y >= b.Minimum.Y && a.Minimum.Y <= b.Maximum.Y && a.Maximum.Z >= b.Minimum.Z && a.Minimum.Z <= b.Maximum.Z;
		}
		public static ContainmentType Contains(BoundingBox box, Vector3 v)
		{
			return v.X >= box.Minimum.X && v.X <= box.Maximum.X && v.Y >= box.Minimum.Y && v.Y <= box.Maximum.Y && v.Z >= box.Minimum.Z && v.Z <= box.Maximum.Z
				? ContainmentType.Contains : ContainmentType.Disjoint;
		}
		public static bool operator ==(BoundingBox a, BoundingBox b) { return a.Minimum == b.Minimum && a.Maximum == b.Maximum; }
		public static bool operator !=(BoundingBox a, BoundingBox b) { return !(a == b); }
		public bool Equals(BoundingBox o) { return this == o; }
		public override bool Equals(object o) { return o is BoundingBox && this == (BoundingBox)o; }
		public override int GetHashCode() { return Minimum.GetHashCode() + Maximum.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "Minimum:{0} Maximum:{1}", Minimum, Maximum); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct BoundingSphere : IEquatable<BoundingSphere>
	{
		public Vector3 Center;
		public float Radius;
		public BoundingSphere(Vector3 center, float radius) { Center = center; Radius = radius; }
		// The centre of the points' box and the largest distance from it.
		public static BoundingSphere FromPoints(IEnumerable<Vector3> points)
		{
			BoundingBox b = BoundingBox.FromPoints(points);
			Vector3 c = (b.Minimum + b.Maximum) * 0.5f;
			float r = 0;
			foreach (Vector3 p in points) r = Math.Max(r, Vector3.Distance(c, p));
			return new BoundingSphere(c, r);
		}
		public static BoundingSphere Merge(BoundingSphere a, BoundingSphere b)
		{
			Vector3 d = b.Center - a.Center;
			float len = d.Length();
			if (len + b.Radius <= a.Radius) return a;
			if (len + a.Radius <= b.Radius) return b;
			float r = (len + a.Radius + b.Radius) / 2;
			return new BoundingSphere(a.Center + d * ((r - a.Radius) / len), r);
		}
		public static bool operator ==(BoundingSphere a, BoundingSphere b) { return a.Center == b.Center && a.Radius == b.Radius; }
		public static bool operator !=(BoundingSphere a, BoundingSphere b) { return !(a == b); }
		public bool Equals(BoundingSphere o) { return this == o; }
		public override bool Equals(object o) { return o is BoundingSphere && this == (BoundingSphere)o; }
		public override int GetHashCode() { return Center.GetHashCode() + Radius.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "Center:{0} Radius:{1}", Center, Radius); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Color3 : IEquatable<Color3>
	{
		public float Red, Green, Blue;
		public Color3(float red, float green, float blue) { Red = red; Green = green; Blue = blue; }
		public Color3(System.Drawing.Color c) : this(c.R / 255f, c.G / 255f, c.B / 255f) { }
		public Color3(Vector3 v) : this(v.X, v.Y, v.Z) { }
		public int ToArgb() { return new Color4(this).ToArgb(); }
		public static bool operator ==(Color3 a, Color3 b) { return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue; }
		public static bool operator !=(Color3 a, Color3 b) { return !(a == b); }
		public bool Equals(Color3 o) { return this == o; }
		public override bool Equals(object o) { return o is Color3 && this == (Color3)o; }
		public override int GetHashCode() { return Red.GetHashCode() + Green.GetHashCode() + Blue.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "Red:{0} Green:{1} Blue:{2}", Red, Green, Blue); }
	}

	[Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Color4 : IEquatable<Color4>
	{
		public float Red, Green, Blue, Alpha;
		public Color4(float alpha, float red, float green, float blue) { Alpha = alpha; Red = red; Green = green; Blue = blue; }
		public Color4(float red, float green, float blue) : this(1, red, green, blue) { }
		public Color4(int argb) : this(((argb >> 24) & 255) / 255f, ((argb >> 16) & 255) / 255f, ((argb >> 8) & 255) / 255f, (argb & 255) / 255f) { }
		public Color4(System.Drawing.Color c) : this(c.ToArgb()) { }
		public Color4(Color3 c) : this(1, c.Red, c.Green, c.Blue) { }
		public Color4(float alpha, Color3 c) : this(alpha, c.Red, c.Green, c.Blue) { }
		public Color4(Vector3 v) : this(1, v.X, v.Y, v.Z) { }
		public Color4(Vector4 v) : this(v.W, v.X, v.Y, v.Z) { }
		static int Byte(float f) { return (int)(Math.Max(0, Math.Min(1, f)) * 255); }
		public int ToArgb() { return (Byte(Alpha) << 24) | (Byte(Red) << 16) | (Byte(Green) << 8) | Byte(Blue); }
		public System.Drawing.Color ToColor() { return System.Drawing.Color.FromArgb(ToArgb()); }
		public Vector4 ToVector4() { return new Vector4(Red, Green, Blue, Alpha); }
		public static Color4 operator *(Color4 a, float s) { return new Color4(a.Alpha * s, a.Red * s, a.Green * s, a.Blue * s); }
		public static Color4 operator +(Color4 a, Color4 b) { return new Color4(a.Alpha + b.Alpha, a.Red + b.Red, a.Green + b.Green, a.Blue + b.Blue); }
		public static bool operator ==(Color4 a, Color4 b) { return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue && a.Alpha == b.Alpha; }
		public static bool operator !=(Color4 a, Color4 b) { return !(a == b); }
		public static implicit operator Color4(System.Drawing.Color c) { return new Color4(c); }
		public static explicit operator System.Drawing.Color(Color4 c) { return c.ToColor(); }
		public static implicit operator Color4(Vector4 v) { return new Color4(v); }
		public static implicit operator Color4(Vector3 v) { return new Color4(v); }
		public static implicit operator Color4(Color3 c) { return new Color4(c); }
		public static explicit operator Vector4(Color4 c) { return c.ToVector4(); }
		public bool Equals(Color4 o) { return this == o; }
		public override bool Equals(object o) { return o is Color4 && this == (Color4)o; }
		public override int GetHashCode() { return Alpha.GetHashCode() + Red.GetHashCode() + Green.GetHashCode() + Blue.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "A:{0} R:{1} G:{2} B:{3}", Alpha, Red, Green, Blue); }
	}
}
