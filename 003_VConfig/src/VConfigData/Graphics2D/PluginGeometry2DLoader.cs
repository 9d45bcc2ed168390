/*
 * Base for plugins that turn a file into a Geometry2D, chosen by extension. DummySVGLoader accepts
 * "svg" and keeps the raw markup as the geometry's SVG text, with no primitives.
 */
using System;
using System.Linq;

namespace VConfigData.Graphics2D
{
	public abstract class PluginGeometry2DLoader
	{
		public abstract string[] SupportedFormats { get; }

		public abstract bool LoadFromFile(string filename, out Geometry2D geo);
		
		public bool FormatSupported(string extension)
		{
			// Exact, case-sensitive match, so "SVG" does not match "svg".
			foreach(string ext in SupportedFormats)
				if (ext == extension)
					return true;
			return false;
		}
	}

	public class DummySVGLoader : PluginGeometry2DLoader 
	{
		string[] extensions = { "svg" };
		public override string[] SupportedFormats { get { return extensions; } }
		
		public override bool LoadFromFile(string filename, out Geometry2D geo)
		{
			geo = new Geometry2D();
			string svg = System.IO.File.ReadAllText(filename);
			if (svg.Contains("<svg"))
				svg = svg.Substring(svg.IndexOf("<svg"));
			geo.Svg = svg;
			return true;
		}
	}
}
