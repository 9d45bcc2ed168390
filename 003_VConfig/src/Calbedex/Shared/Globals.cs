using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Calbedex.Shared
{
	public static class Globals
	{
		/// <summary>
		/// A new, unused path in the temp folder with the given extension (none when null or empty); nothing is created there.
		/// </summary>
		public static string GetTempFileName(string extension)
		{
			string name = Guid.NewGuid().ToString("N");
			if (!string.IsNullOrEmpty(extension))
				name += "." + extension.TrimStart('.');
			return Path.Combine(Path.GetTempPath(), name);
		}

		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern uint _controlfp(uint newControl, uint mask);

		const uint _PC_53 = 0x00010000, _MCW_PC = 0x00030000;

		/// <summary>
		/// Direct3D 9 leaves the x87 FPU at single precision; set it back to double (53 bit) precision.
		/// Only a 32 bit process on Windows computes on the x87 unit; elsewhere doubles are always full precision.
		/// </summary>
		public static void RestoreFPUPrecision()
		{
			if (IntPtr.Size == 4 && Environment.OSVersion.Platform == PlatformID.Win32NT)
				_controlfp(_PC_53, _MCW_PC);
		}
	}
}
