// Stand-in for SlimDX (managed DirectX), which does not run on Linux: the few SlimDX.Direct3D9 types used for text meshes; Mesh.CreateText builds one extruded box per glyph, measured with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace SlimDX.Direct3D9
{
	public enum Format { Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, D16 = 80, D24S8 = 75, D32 = 71 }
	public enum DeviceType { Hardware = 1, Reference = 2, Software = 3, NullReference = 4 }
	[Flags]
	public enum CreateFlags { None = 0, FpuPreserve = 2, Multithreaded = 4, PureDevice = 16, SoftwareVertexProcessing = 32, HardwareVertexProcessing = 64, MixedVertexProcessing = 128 }
	[Flags]
	public enum VertexFormat { None = 0, Position = 2, PositionRhw = 4, Normal = 16, PointSize = 32, Diffuse = 64, Specular = 128, Texture1 = 256, Texture2 = 512, Texture3 = 768, Texture4 = 1024 }
	[Flags]
	public enum MeshFlags { None = 0, Use32Bit = 1, Managed = 0x220, SystemMemory = 0x110 }
	[Flags]
	public enum LockFlags { None = 0, ReadOnly = 16, Discard = 8192, NoOverwrite = 4096, NoSystemLock = 2048, DoNotWait = 16384 }

	public class Direct3D9Exception : SlimDXException
	{
		public Direct3D9Exception(string message) : base(message) { }
	}

	public class Direct3D : ComObject { }

	public class PresentParameters
	{
		public int BackBufferWidth { get; set; }
		public int BackBufferHeight { get; set; }
		public Format BackBufferFormat { get; set; }
		public bool Windowed { get; set; } = true;
	}

	public class Device : ComObject
	{
		public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters)
		{
			if (direct3D == null) throw new ArgumentNullException("direct3D");
			if (adapter != 0) throw new Direct3D9Exception("D3DERR_INVALIDCALL: no adapter " + adapter);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct GlyphMetricsFloat
	{
		public float BlackBoxY { get; set; }
		public float CellIncX { get; set; }
	}

	public static class D3DX
	{
		public static int GetFVFVertexSize(VertexFormat fvf)
		{
			int size = 0;
			if ((fvf & VertexFormat.Position) != 0) size += 12;
			if ((fvf & VertexFormat.PositionRhw) != 0) size += 16;
			if ((fvf & VertexFormat.Normal) != 0) size += 12;
			if ((fvf & VertexFormat.PointSize) != 0) size += 4;
			if ((fvf & VertexFormat.Diffuse) != 0) size += 4;
			if ((fvf & VertexFormat.Specular) != 0) size += 4;
			return size + (((int)fvf >> 8) & 15) * 8;
		}
	}

	// Position+normal vertices and triangle indices, read back through Lock*Buffer.
	public class Mesh : ComObject
	{
		readonly byte[] vertices, indices;
		Mesh(float[] vertexData, int[] indexData)
		{
			VertexCount = vertexData.Length / 6;
			FaceCount = indexData.Length / 3;
			VertexFormat = VertexFormat.Position | VertexFormat.Normal;
			CreationOptions = VertexCount > 65535 ? MeshFlags.Managed | MeshFlags.Use32Bit : MeshFlags.Managed;
			vertices = new byte[vertexData.Length * 4];
			System.Buffer.BlockCopy(vertexData, 0, vertices, 0, vertices.Length);
			if ((CreationOptions & MeshFlags.Use32Bit) != 0) { indices = new byte[indexData.Length * 4]; System.Buffer.BlockCopy(indexData, 0, indices, 0, indices.Length); }
			else { indices = new byte[indexData.Length * 2]; for (int i = 0; i < indexData.Length; i++) BitConverter.GetBytes((ushort)indexData[i]).CopyTo(indices, i * 2); }
		}
		public int VertexCount { get; }
		public int FaceCount { get; }
		public VertexFormat VertexFormat { get; }
		public MeshFlags CreationOptions { get; }
		public DataStream LockVertexBuffer(LockFlags flags) { return new DataStream(vertices, true, (flags & LockFlags.ReadOnly) == 0); }
		public Result UnlockVertexBuffer() { return new Result(0); }
		public DataStream LockIndexBuffer(LockFlags flags) { return new DataStream(indices, true, (flags & LockFlags.ReadOnly) == 0); }
		public Result UnlockIndexBuffer() { return new Result(0); }

		// The text laid out along +x from the origin, one em high, extruded from z = 0 to z = -extrusion; each glyph is the box of its black box.
		public static Mesh CreateText(Device device, Font font, string text, float deviation, float extrusion, out GlyphMetricsFloat[] glyphMetrics)
		{
			if (device == null) throw new ArgumentNullException("device");
			glyphMetrics = new GlyphMetricsFloat[text.Length];
			var v = new List<float>();
			var idx = new List<int>();
			const float em = 100;
			float x = 0;
			using (var bmp = new Bitmap(1, 1))
			using (var g = Graphics.FromImage(bmp))
			using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
			using (var measure = new Font(font.FontFamily, em, font.Style, GraphicsUnit.Pixel))
			{
				format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
				float ascent = em * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
				for (int c = 0; c < text.Length; c++)
				{
					string s = text[c].ToString();
					RectangleF box;
					using (var path = new GraphicsPath())
					{
						path.AddString(s, font.FontFamily, (int)font.Style, em, PointF.Empty, format);
						box = path.PointCount > 0 ? path.GetBounds() : RectangleF.Empty;
					}
					float advance = g.MeasureString(s, measure, PointF.Empty, format).Width / em;
					float left = box.Left / em, top = (ascent - box.Top) / em, w = box.Width / em, h = box.Height / em;
					glyphMetrics[c] = new GlyphMetricsFloat { BlackBoxY = h, CellIncX = advance };
					if (w > 0 && h > 0) Box(v, idx, new Vector3(x + left, top - h, -extrusion), new Vector3(x + left + w, top, 0));
					x += advance;
				}
			}
			return new Mesh(v.ToArray(), idx.ToArray());
		}

		static void Box(List<float> v, List<int> idx, Vector3 a, Vector3 b)
		{
			Vector3[] n = { new Vector3(0, 0, 1), new Vector3(0, 0, -1), new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, -1, 0) };
			foreach (Vector3 f in n)
			{
				// The face's corners, counter-clockwise seen from outside (cross of the edges = the outward normal).
				Vector3 u = f.Z != 0 ? new Vector3(f.Z, 0, 0) : f.X != 0 ? new Vector3(0, f.X, 0) : new Vector3(0, 0, f.Y), w = Vector3.Cross(f, u);
				Vector3 c = (a + b) * 0.5f, half = (b - a) * 0.5f;
				int first = v.Count / 6;
				foreach (var k in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
				{
					Vector3 p = c + Scale(f + u * k.X + w * k.Y, half);
					v.AddRange(new[] { p.X, p.Y, p.Z, f.X, f.Y, f.Z });
				}
				idx.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
			}
		}
		static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
	}
}
