// Stand-in for SlimDX (managed DirectX), which does not run on Linux: the base objects (ComObject, DataStream, Result, exceptions, settings).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
	public static class Configuration
	{
		public static bool EnableObjectTracking { get; set; }
	}

	// The live objects, kept while Configuration.EnableObjectTracking is on.
	public static class ObjectTable
	{
		static readonly List<ComObject> objects = new List<ComObject>();
		public static ReadOnlyCollection<ComObject> Objects { get { lock (objects) return new List<ComObject>(objects).AsReadOnly(); } }
		internal static void Add(ComObject o) { if (Configuration.EnableObjectTracking) lock (objects) objects.Add(o); }
		internal static void Remove(ComObject o) { lock (objects) objects.Remove(o); }
	}

	public abstract class ComObject : IDisposable
	{
		protected ComObject() { ObjectTable.Add(this); }
		public bool Disposed { get; private set; }
		public virtual bool IsDefaultPool { get { return false; } }
		public void Dispose()
		{
			if (Disposed) return;
			Disposed = true;
			ObjectTable.Remove(this);
		}
	}

	public struct Result : IEquatable<Result>
	{
		public Result(int code) { Code = code; }
		public int Code { get; }
		public bool Equals(Result o) { return Code == o.Code; }
		public override bool Equals(object o) { return o is Result && Equals((Result)o); }
		public override int GetHashCode() { return Code; }
		public override string ToString() { return "HRESULT: [0x" + Code.ToString("X") + "]"; }
	}

	public class SlimDXException : Exception
	{
		public SlimDXException(string message) : base(message) { }
	}

	[Serializable, StructLayout(LayoutKind.Sequential)]
	public struct Rational
	{
		public Rational(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
		public int Numerator { get; set; }
		public int Denominator { get; set; }
	}

	// A stream over a block of memory (a copy of the array it is made from), with typed reads and writes of structs.
	public class DataStream : Stream
	{
		byte[] buffer;
		long position;
		readonly bool canRead, canWrite;

		public DataStream(Array userBuffer, bool canRead, bool canWrite)
		{
			int size = userBuffer.Length * Marshal.SizeOf(userBuffer.GetType().GetElementType());
			buffer = new byte[size];
			GCHandle h = GCHandle.Alloc(userBuffer, GCHandleType.Pinned);
			try { Marshal.Copy(h.AddrOfPinnedObject(), buffer, 0, size); }
			finally { h.Free(); }
			this.canRead = canRead; this.canWrite = canWrite;
		}

		public override bool CanRead { get { return canRead; } }
		public override bool CanWrite { get { return canWrite; } }
		public override bool CanSeek { get { return true; } }
		public override long Length { get { return buffer.Length; } }
		public override long Position { get { return position; } set { Seek(value, SeekOrigin.Begin); } }
		public override void Flush() { }
		public override void SetLength(long value) { throw new NotSupportedException("DataStream objects cannot be resized."); }
		public override long Seek(long offset, SeekOrigin origin)
		{
			long p = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : buffer.Length + offset;
			if (p < 0 || p > buffer.Length) throw new InvalidOperationException("Cannot seek beyond the end of the stream.");
			return position = p;
		}
		public override int Read(byte[] dst, int offset, int count)
		{
			if (!canRead) throw new NotSupportedException();
			int n = (int)Math.Min(count, buffer.Length - position);
			System.Buffer.BlockCopy(buffer, (int)position, dst, offset, n);
			position += n;
			return n;
		}
		public override void Write(byte[] src, int offset, int count)
		{
			if (!canWrite) throw new NotSupportedException();
			if (position + count > buffer.Length) throw new EndOfStreamException();
			System.Buffer.BlockCopy(src, offset, buffer, (int)position, count);
			position += count;
		}

		public int ReadRange<T>(T[] data, int offset, int count) where T : struct
		{
			if (!canRead) throw new NotSupportedException();
			int size = Marshal.SizeOf(typeof(T));
			count = (int)Math.Min(count, (buffer.Length - position) / size);
			GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
			try { Marshal.Copy(buffer, (int)position, h.AddrOfPinnedObject() + offset * size, count * size); }
			finally { h.Free(); }
			position += count * size;
			return count;
		}
		internal byte[] ToArray() { return (byte[])buffer.Clone(); }
	}
}
