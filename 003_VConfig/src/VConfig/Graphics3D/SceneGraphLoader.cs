using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SlimDX;
using VConfig.Data;
using VConfigData.FileFormats;

namespace VConfig.Graphics3D
{
	/// <summary>
	/// Loads 3D files into scene graphs: DC3 files itself, every other format through the registered
	/// PluginSceneGraphLoaders, chosen by extension. A file name may carry arguments for the loader:
	/// "file.ext?name=v1,v2&amp;name2=v3".
	/// </summary>
	public static class SceneGraphLoader
	{
		private const string dc3 = "dc3";

		private static string Extension(string filename)
		{
			string ext = Path.GetExtension(filename);
			return ext.Length > 1 ? ext.Substring(1).ToLower() : "";
		}

		private static PluginSceneGraphLoader FindLoader(string ext)
		{
			foreach (PluginSceneGraphLoader loader in DB.plugin_manager.plugin_loaders)
				if (loader.FormatSupported(ext))
					return loader;
			return null;
		}

		public static string[] SupportedFormats()
		{
			List<string> formats = new List<string>();
			formats.Add(dc3);
			foreach (PluginSceneGraphLoader loader in DB.plugin_manager.plugin_loaders)
				foreach (string f in loader.SupportedFormats)
					if (!formats.Contains(f))
						formats.Add(f);
			return formats.ToArray();
		}

		public static bool FormatSupported(string extension)
		{
			extension = extension.ToLower();
			return extension == dc3 || FindLoader(extension) != null;
		}

		public static bool CanLoadMultiThreaded(string filename)
		{
			string ext = Extension(SplitArguments(filename, out _));
			if (ext == dc3)
				return true;
			PluginSceneGraphLoader loader = FindLoader(ext);
			return loader != null && loader.ThreadSafe;
		}

		public static List<string> GetReferencedFiles(string filename)
		{
			filename = SplitArguments(filename, out _);
			PluginSceneGraphLoader loader = FindLoader(Extension(filename));
			if (loader != null)
				return loader.GetDependencies(filename);
			return new List<string>();
		}

		/// <summary>
		/// Loads the file; null if it cannot be loaded (unknown format, missing or broken file).
		/// </summary>
		public static InstanceBase Load(string filename, bool add_materials_to_model, Dictionary<string, string> filename_mapping)
		{
			Dictionary<string, string[]> arguments;
			filename = SplitArguments(filename, out arguments);
			if (!File.Exists(filename))
				return null;
			string ext = Extension(filename);
			InstanceBase root = null;
			if (ext == dc3)
			{
				if (!DC3File.Load(filename, out root, true, DC3File.LoadFlags.NONE, 0, filename_mapping))
					return null;
				return root;
			}
			PluginSceneGraphLoader loader = FindLoader(ext);
			if (loader == null)
				return null;
			if (!loader.LoadFromFile(filename, out root, add_materials_to_model, arguments, filename_mapping))
				return null;
			return root;
		}

		/// <summary>
		/// Splits "file?name=v1,v2&amp;name2=v3" into the file name and the arguments.
		/// </summary>
		public static string SplitArguments(string filename, out Dictionary<string, string[]> arguments)
		{
			arguments = new Dictionary<string, string[]>();
			int q = filename.IndexOf('?');
			if (q < 0)
				return filename;
			foreach (string pair in filename.Substring(q + 1).Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				if (eq < 0)
					arguments[pair] = new string[] { };
				else
					arguments[pair.Substring(0, eq)] = pair.Substring(eq + 1).Split(',');
			}
			return filename.Substring(0, q);
		}
	}

	/// <summary>
	/// Parsing of the number lists of scene graph files (space or comma separated, invariant culture).
	/// </summary>
	public static class SceneGraphLoaderUtil
	{
		private static readonly char[] separators = new char[] { ' ', ',', ';', '\t', '\r', '\n' };

		public static float[] ParseFloatList(string s)
		{
			string[] parts = s.Split(separators, StringSplitOptions.RemoveEmptyEntries);
			float[] res = new float[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				res[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
			return res;
		}

		public static int[] ParseIntList(string s)
		{
			string[] parts = s.Split(separators, StringSplitOptions.RemoveEmptyEntries);
			int[] res = new int[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				res[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
			return res;
		}

		public static Vector3 ParseVector3(string s)
		{
			float[] f = ParseFloatList(s);
			return new Vector3(f[0], f[1], f[2]);
		}

		public static List<Vector3> ParseVector3List(string s)
		{
			float[] f = ParseFloatList(s);
			List<Vector3> res = new List<Vector3>(f.Length / 3);
			for (int i = 0; i + 2 < f.Length; i += 3)
				res.Add(new Vector3(f[i], f[i + 1], f[i + 2]));
			return res;
		}

		/// <summary>
		/// "x y z angle": rotation axis and angle in radians.
		/// </summary>
		public static Quat ParseQuat(string s)
		{
			float[] f = ParseFloatList(s);
			return new Quat(new Vec3(f[0], f[1], f[2]), f[3]);
		}
	}
}
