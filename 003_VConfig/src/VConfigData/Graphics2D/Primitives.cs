/*
 * Drawable 2D shapes that can write themselves as SVG, move, scale, extend a bounding box and give
 * line segments for outline work. Primitive2D's default Translate, Scale and UpdateBS throw
 * NotSupportedException, and its default GetLines returns an empty list. Line, EllipticArc and
 * Text override the first three, but only Line and EllipticArc return segments. All SVG
 * coordinates pass through SvgString, so every emitted number is the stored value times 1000.
 */
using System;
using Calbedex.Shared.Geometry2D;
using System.Xml;
using System.Collections.Generic;
using VConfig.Data;

namespace VConfigData.Graphics2D
{
	public abstract class Primitive2D
	{
		public abstract void SaveSVG(XmlWriter writer);
		public virtual void Translate(Double2 offset)
		{
			throw new NotSupportedException();
		}
		public virtual void Scale (double scale)
		{
			throw new NotSupportedException();
		}
		public virtual void UpdateBS(AABS aabs)
		{
			throw new NotSupportedException();
		}
        /// <summary>
        /// Points come in pairs: each consecutive pair is one segment's start and end.
        /// </summary>
        public virtual List<Double2> GetLines()
		{
			return new List<Double2>();
		}

		public static string SvgString(double f)
		{
			// For example, 0.0125 becomes "12.50"; the number format comes from DB.nfi.
			string s = (f*1000.0).ToString("0.00", DB.nfi);
				return s;
		}
	}
	  
	public class Line : Primitive2D
	{
		public Double2 start;
		public Double2 end;
		public uint rgb;
		
		public Line(Double2 a, Double2 b, uint col)
		{
			start = a;
			end = b;
			rgb = col;
		}
		
		public override void SaveSVG(XmlWriter writer)
		{
			writer.WriteStartElement("path");
			// Colour is written as lowercase hex without zero-padding, e.g. 0xFF gives "#ff".
			writer.WriteAttributeString("stroke", "#"+rgb.ToString("x"));
			writer.WriteAttributeString("d", "M "+SvgString(start.X)+","+SvgString(start.Y)+" L "+SvgString(end.X)+","+SvgString(end.Y));
			writer.WriteEndElement();
		}
		
		public override string ToString ()
		{
			return "Line " + start.X + " " + start.Y + " " + end.X + " " + end.Y;
		}

		public override void Translate(Double2 offset)
		{
			start += offset;
			end += offset;
		}
		
		public override void Scale (double s)
		{
			start *= s;
			end *= s;
		}

		public override void UpdateBS(AABS aabs)
		{
			aabs.Update(start);
			aabs.Update(end);
		}

		public override List<Double2> GetLines()
		{
			List<Double2> l=new List<Double2>();
			l.Add(start);
			l.Add(end);
			return l;
		}
	}
	
	public class EllipticArc : Primitive2D
	{
		public Double2 center;
		private double majorrad;
		private double minorrad;
		private double majorangle;
		private double startangle;
		private double endangle;
		public uint rgb;

		public EllipticArc(Double2 c, double a, double r1, double r2, double s, double e)
		{
			center = c;
			majorangle = a;
			majorrad = r1;
			minorrad = r2;
			startangle = s;
			endangle = e;
		}

		public override string ToString ()
		{
			return "EllipticArc " + center.X + " " + center.Y + " " + majorangle + " " + majorrad + " " + minorrad + " " + startangle + " " + endangle;
		}
		
		public override void Translate(Double2 offset)
		{
			center += offset;
		}
		
		public override void Scale(double s)
		{
			center *= s;
			majorrad *= s;
			minorrad *= s;
		}

		public override void UpdateBS(AABS aabs)
		{
			// The box is a square of half-side majorrad around the centre, whatever the rotation
			// or arc span.
			aabs.Update(center + new Double2(majorrad, majorrad));
			aabs.Update(center - new Double2(majorrad, majorrad));
		}
		public override void SaveSVG(XmlWriter writer)
		{
			double cos_a = Math.Cos(majorangle);
			double sin_a = Math.Sin(majorangle);
			double st = startangle;
			double en = endangle;
			// An end angle at or below the start is moved up one full turn so the arc runs in
			// increasing angle: start 5.5 and end 0.5 become 5.5 to about 6.78.
			if (st >= en)
				en += Math.PI*2;
			int sweep = 1;
			// The large-arc flag is set when the span exceeds pi; sweep stays 1 because the span
			// always runs in increasing angle.
			int large = (Math.Abs(en-st)>Math.PI) ? 1 : 0;

			double x = Math.Cos(st)*majorrad;
			double y = Math.Sin(st)*minorrad;
			// Rotates a point of the unrotated ellipse by majorangle using x' = cos*x + sin*y and
			// y' = cos*y - sin*x, then offsets it by the centre.
			Double2 startpos = new Double2(cos_a * x + sin_a * y, cos_a * y - sin_a * x)+center;
		
			x = Math.Cos(en)*majorrad;
			y = Math.Sin(en)*minorrad;
			Double2 endpos = new Double2(cos_a * x + sin_a * y, cos_a * y - sin_a * x)+center;
		
			string svg = "M "+SvgString(startpos.X)+","+SvgString(startpos.Y)+" ";
			// The rotation field is majorangle in degrees, with at most one decimal.
			svg += "A "+SvgString(majorrad)+","+SvgString(minorrad)+" "+
				(majorangle*180.0/Math.PI).ToString("0.#", DB.nfi)+" "+large+" "+sweep+" "+
					SvgString(endpos.X)+","+SvgString(endpos.Y);
			
			writer.WriteStartElement("path");
			writer.WriteAttributeString("stroke", "#"+rgb.ToString("x"));
			writer.WriteAttributeString("d", svg);
			writer.WriteEndElement();
		}
		
		public override List<Double2> GetLines()
		{
			double st = startangle;
			double en = endangle;
			if (st >= en)
				en += Math.PI*2;
			
	
			Double2 pt;
			double x = Math.Cos(st)*majorrad;
			double y = Math.Sin(st)*minorrad;
			double cos_a = Math.Cos(majorangle);
			double sin_a = Math.Sin(majorangle);
			pt.X = center.X + (cos_a * x) + (sin_a * y);
			pt.Y = center.Y + (cos_a * y) - (sin_a * x);																 

			List<Double2> l = new List<Double2>();

			// Each pass steps 0.3 radians, and the last step is clamped to en. A span of 0 to 1.0
			// ends steps at 0.3, 0.6, 0.9 and 1.0, giving four segments.
			while (st < en) 
			{
				l.Add(pt);
				st += 0.3; // resolution...
				if (st > en)
					st = en;
				x = Math.Cos(st)*majorrad;
				y = Math.Sin(st)*minorrad;
				pt.X = center.X + (cos_a * x) + (sin_a * y);
				pt.Y = center.Y + (cos_a * y) - (sin_a * x);																 
				l.Add(pt);
			}
			return l;
		}
	}
	
	public class Text : Primitive2D
	{
		public uint rgb;
		public Double2 pos;
		public double rot;
		public double scale;
		public string text;
		public bool center;
		
		public Text(Double2 a, float b, string c, float d, bool e, uint col)
		{
			pos = a;
			rot = b;
			text = c;
			scale = d;
			center = e;
			rgb = col;
		}
		
		public override void SaveSVG(XmlWriter writer)
		{
			writer.WriteStartElement("text");
			writer.WriteAttributeString("x", SvgString(pos.X));
			writer.WriteAttributeString("y", SvgString(pos.Y));
			writer.WriteAttributeString("font-family", "Verdana");
			// Font size is the text scale times 1000, matching the SvgString coordinates.
			writer.WriteAttributeString("font-size", (scale*1000.0).ToString("0.##", DB.nfi));
			writer.WriteAttributeString("fill", "#"+rgb.ToString("x"));
			// Rotation is written in degrees around the text position, only when it is non-zero.
			if (rot != 0)
				writer.WriteAttributeString("transform", "rotate(" + ((rot*180f)/Math.PI).ToString(DB.nfi) + " " + SvgString(pos.X) + " " + SvgString(pos.Y) + ")");
			writer.WriteString(text);
			writer.WriteEndElement();
		}
		
		public override string ToString ()
		{
			return "Text "+pos.X+" "+pos.Y+" "+rot+" "+scale+" "+(center ? 1 : 0) +" "+text;
		}
		
		public override void Translate(Double2 offset)
		{
			pos += offset;
		}
		
		public override void Scale(double s)
		{
			pos *= s;
			scale *= s;
		}

		public override void UpdateBS(AABS aabs)
		{
			// Only the anchor point extends the box; the text's own extent is not included.
			aabs.Update(pos);
		}
	}
}
