/*
 * Holds a 2D drawing as a list of primitives plus cached SVG text, and loads drawings through the
 * registered 2D loader plugins. The Svg getter builds the SVG from Primitives on first read. After
 * that the cached text is returned, so later changes to Primitives stay invisible until
 * GenerateSVG runs again or Svg is set. Loading uses the first plugin whose extension list matches
 * the file and returns whatever that plugin produces.
 */
using System;
using Calbedex.Shared.Geometry2D;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using VConfig.Data;
using System.Drawing.Drawing2D;

namespace VConfigData.Graphics2D
{
	public class Geometry2D
	{
		/// <summary>
		/// Defaults to a fresh GUID string, so each instance has a distinct name until one is
		/// assigned.
		/// </summary>
		private string _Name = System.Guid.NewGuid().ToString();
		public string Name { get { return _Name; }
			set { 
				_Name = value;
			}
		}

		protected string _Svg;
		public string Svg
		{
			get
			{
				if (_Svg == null) // make sure SVG is created
					GenerateSVG();

				return _Svg;
			}
			set
			{
				_Svg = value;
			}
		}

		public string PartialSVG 
		{
			get
			{
				string svg = Svg;
				// Drops everything before the first "<svg", such as the XML declaration and
				// doctype, so the markup can be embedded in another document.
				if (svg.Contains("<svg"))
					svg = svg.Substring(svg.IndexOf("<svg"));
				return svg;
			}
		}

		public void GenerateSVG()
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings sttng = new XmlWriterSettings();
			XmlWriter writer = XmlWriter.Create(sb, sttng);
			writer.WriteStartDocument();
			writer.WriteDocType("svg", "//W3C//DTD SVG 1.1//EN", "http://www.w3.org/Graphics/SVG/1.1/DTD/svg11-basic.dtd", null);
			writer.WriteStartElement("svg");
			AABS bs = new AABS();
			foreach(Primitive2D p in Primitives)
				p.UpdateBS(bs);
			// Y is mirrored to match the scale(1,-1) flip on the group below; for example, a Y
			// range of 2 to 5 becomes -5 to -2.
			double mi = bs.Max.Y;
			bs.Max.Y = -bs.Min.Y;
			bs.Min.Y = -mi;
			// Adds a 2% margin on each side: a box 10 wide gets 0.2 on the left and right, which
			// makes dx 10.4.
			double paddingx = (bs.Max.X-bs.Min.X)*0.02f;
			double paddingy = (bs.Max.Y-bs.Min.Y)*0.02f;
			bs.Min.X -= paddingx;
			bs.Max.X += paddingx;
			bs.Min.Y -= paddingy;
			bs.Max.Y += paddingy;
			double dx = bs.Max.X-bs.Min.X;
			double dy = bs.Max.Y-bs.Min.Y;
			// A box size of dx = 1 gives width "100.0cm", while the viewBox, going through
			// SvgString, gives "1000.00" units, so the drawing keeps its proportions.
			writer.WriteAttributeString("width", (dx * 100).ToString("#.0", DB.nfi) + "cm");
			writer.WriteAttributeString("height", (dy * 100).ToString("#.0", DB.nfi) + "cm");
			writer.WriteAttributeString("viewBox", Primitive2D.SvgString(bs.Min.X)+" "+ Primitive2D.SvgString(bs.Min.Y)+" "+ Primitive2D.SvgString(dx)+" "+ Primitive2D.SvgString(dy));
			writer.WriteStartElement("g");
			writer.WriteAttributeString("transform", "scale(1,-1)");
			writer.WriteAttributeString("stroke", "#000000");
			writer.WriteAttributeString("stroke-width", "1px");
			writer.WriteAttributeString("stroke-linecap", "butt");
			writer.WriteAttributeString("stroke-linejoin", "miter");
			writer.WriteAttributeString("stroke-opacity", "1");
			writer.WriteAttributeString("fill-opacity", "0");
			// Primitives are written inside the group so they inherit its stroke settings and the
			// Y flip.
			foreach(Primitive2D p in Primitives)
				p.SaveSVG(writer);
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Close();
			_Svg = sb.ToString();
		}

		public List<Primitive2D> Primitives = new List<Primitive2D>();

		public static List<string> SupportedFormats()
		{
			List<string> supp = new List<string>();
			foreach(PluginGeometry2DLoader loader in DB.plugin_manager.plugin_loaders2d)
				supp.AddRange(loader.SupportedFormats);

			return supp;
		}
		public static bool FormatSupported(string extension)
		{
			foreach(PluginGeometry2DLoader loader in DB.plugin_manager.plugin_loaders2d)
				if (loader.FormatSupported(extension))
					return true;
			return false;
		}
		
		public static Geometry2D Load(string filename)
		{
			// A missing file throws, and so does an extension no loader accepts. A matching loader
			// that reports failure yields null instead.
			if (!System.IO.File.Exists(filename))
				throw new Exception("File does not exist: " + filename);
			
			// The extension is lowercased and stripped of its dot, e.g. "Plan.SVG" gives "svg",
			// the form loaders compare against.
			string extension = System.IO.Path.GetExtension(filename).ToLower().TrimStart('.');

			foreach(PluginGeometry2DLoader loader in DB.plugin_manager.plugin_loaders2d)
			{
				if (loader.FormatSupported(extension))
				{
					Geometry2D geo;
					if (loader.LoadFromFile(filename, out geo))
						return geo;
					else
						return null;
				}
			}
			throw new Exception("Unsupported file format: ." + System.IO.Path.GetExtension(filename));
		}
	}
}
