/*
 * Holds a STEP (ISO 10303-21) file as header text plus a list of entity bodies indexed by their
 * #number, with null in unused slots. One constructor builds a new header; the other parses an
 * existing file. Add and Insert append entities from another StepFile and shift every #reference
 * by one offset, so copied entities still point at each other. Write prints the header with the
 * output filename, each entity as #n=...;, and the closing lines. Insert also adds placement and
 * assembly entities that place the merged file inside this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace VConfigData.FileFormats
{
	public class StepFile
	{
		public string header = "";
		public string iso = "";
		public string preprocessor_version = "";
		public string originating_system = "";

		public int Count { get { return lines.Count; } }
		public string Preprocessor { get { return preprocessor_version; } }
		public string OriginatingSystem { get { return originating_system; } }
		public string this[int idx]
		{
			get { return lines[idx]; }
			set { lines[idx] = value; }
		}

		/// <summary>
		/// The index equals the entity number, so #12 is lines[12]; gaps stay null and are skipped
		/// by Write, Replace and FindFirst.
		/// </summary>
		private List<string> lines = new List<string>();

		public StepFile()
		{
			iso = "ISO-10303-21";
			header = iso + ";\r\nHEADER;\r\nFILE_DESCRIPTION((''),'2;1');\r\n";
			header +=
			  "FILE_NAME('dummy','" + System.DateTime.Now.ToString("yyyy-MM-ddTH:mm:ss")
				+ "',('mn'),(''),'CalbedexConfig','CalbedexConfig','');\r\n";
			header += "FILE_SCHEMA(('AUTOMOTIVE_DESIGN { 1 0 10303 214 1 1 1 1 }'));\r\n";
			header += "ENDSEC;\r\n";
			header += "DATA;\r\n";
		}

		/// <summary>
		/// Reads one entity up to the first ';' outside a quoted string and keeps that ';'. Spaces,
		/// CR and LF are dropped outside quotes, but tabs are kept, so "#12 = P('a b') ;" becomes
		/// "#12=P('a b');". Characters collect in linebuffer, which is flushed into the result each
		/// time it fills.
		/// </summary>
		private static string getCompactLine(ref TextReader input, ref char[] linebuffer)
		{
			int linepos = 0;
			string line = "";
			char c = '\0';
			bool insidestr = false;

			while (input.Peek() != -1 && (c != ';' || insidestr))
			{
				c = (char)input.Read();
				if (!insidestr)
				{
					if (c == '\'')
						insidestr = true;
					else if (c == ' ' || c == '\n' || c == '\r')
						continue;
				}
				else if (c == '\'')
				{
					insidestr = false;
				}
				linebuffer[linepos++] = c;
				if (linepos == linebuffer.Length)
				{
					line += new string(linebuffer, 0, linepos);
					linepos = 0;
				}
			}
			line += new string(linebuffer, 0, linepos);
			return line;
		}

		public StepFile(TextReader sr)
		{
			char[] buf = new char[0x10000];
			bool indata = false;
			while (sr.Peek() != -1)
			{
				if (indata)
				{
					string line = getCompactLine(ref sr, ref buf);
					if (line.Equals("ENDSEC;"))
					{
						indata = false;
						return;
					}
					else
					{
						if (line.Length > 1)
						{
							int equal = line.IndexOf('=');
							// For "#12=P(..);" equal is 3 and 12 is parsed. The list then grows
							// with nulls to 14 entries, so the slot after the highest number read
							// stays null and Count is that number plus 2.
							int line_no = int.Parse(line.Substring(1, equal - 1));
							while (lines.Count < line_no + 2)
								lines.Add(null);
							lines[line_no] = line.Substring(equal + 1).TrimEnd(new char[] {' ', '\t', ';'});
						}
					}
				}
				else
				{
					string line = sr.ReadLine();
					if (iso == "")
						iso = line.Substring(0, line.Length - 1);

					if (line.Trim().Equals("DATA;"))
						indata = true;

					header += line + "\r\n";

					if (line.StartsWith("FILE_NAME("))
					{
						string str_rest = line.Substring("FILE_NAME(".Length);
						string[] statements = str_rest.Split(new char[] {','});
						if (statements.Length > 4)
							preprocessor_version = statements[4].Trim(new char[] {'\''});
						if (statements.Length > 5)
							originating_system = statements[5].Trim(new char[] {'\''});
					}
				}
			}
		}

		public void Replace(string src, string dst)
		{
			for (int i = 0; i < lines.Count; i++)
				if (lines[i] != null)
					lines[i] = lines[i].Replace(src, dst);
		}

		public void Write(string filename)
		{
			StreamWriter sw = new StreamWriter(filename);
			int fn_index = header.IndexOf("FILE_NAME(");
			// fn_index + 10 keeps "FILE_NAME(" itself. Output resumes at the first comma after it,
			// so only the first argument, such as 'dummy', is replaced by the quoted output
			// filename.
			sw.Write(header.Substring(0, fn_index + 10));
			sw.Write("'" + filename + "'");
			int remainder_index = header.IndexOf(',', fn_index);
			sw.Write(header.Substring(remainder_index));

			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i] != null && lines[i] != "")
				{
					sw.Write("#" + i + "=" + lines[i] + ";");
					sw.WriteLine();
				}
			}
			sw.Write("ENDSEC;" + sw.NewLine);
			sw.Write("END-" + iso + ";" + sw.NewLine);
			sw.Close();
		}

		public int FindFirst(string linestart)
		{
			for (int i = 0; i < lines.Count; i++)
				if (lines[i] != null && lines[i].StartsWith(linestart))
					return i;
			return -1;
		}

		/// <summary>
		/// Adds offset to every number after a '#': with offset 100, "(#3,#4)" becomes
		/// "(#103,#104)". Every '#', even one inside a quoted string, is read as a reference and
		/// must be followed by a digit.
		/// </summary>
		private static string UpdateRefs(string line, int offset)
		{
			if (line == null)
				return null;

			string retval = "";
			int idx = 0;
			while (idx >= 0)
			{
				idx = line.IndexOf('#');
				if (idx >= 0)
				{//offset the ref
					retval += line.Substring(0, idx + 1);
					int no_of_digits = 0;
					while (line[idx + 1 + no_of_digits] >= '0' && line[idx + 1 + no_of_digits] <= '9')
						no_of_digits++;
					int no = int.Parse(line.Substring(idx + 1, no_of_digits));
					retval += (no + offset);
					line = line.Substring(idx + 1 + no_of_digits);
				}
			}
			retval += line;
			return retval;
		}

		public void Add(string line)
		{
			lines.Add(line);
		}

		public void Add(StepFile file, int startidx, int count)
		{
			// Source index i lands at Count + (i - startidx), so adding Count - startidx to every
			// reference keeps links inside the copied range aligned. Nulls are copied too, so gaps
			// keep their positions. With Count 50 and startidx 10, #12 goes to 52 and a reference
			// to #11 becomes #51.
			int offset = Count - startidx;
			for (int i = startidx; i < startidx + count && i < file.Count; ++i)
				Add(UpdateRefs(file[i], offset));
		}

		public void Insert(StepFile stp, string name, string origin, string ZDir, string YDir)
		{
			// Turns "(1,0,0.5)" into "(1.,0.,0.5)", because STEP real literals need a decimal
			// point.
			origin = InsertDot(origin);
			ZDir = InsertDot(ZDir);
			YDir = InsertDot(YDir);

			//Identify different points in the importer file.
			int product_def = stp.FindFirst("PRODUCT_DEFINITION(") + this.Count;
			int shape_rep = stp.FindFirst("SHAPE_REPRESENTATION(") + this.Count;
			int axis_ref = stp.FindFirst("AXIS2_PLACEMENT_3D(") + this.Count;
			this.Add(stp, 0, stp.Count);

			string[] s = this[shape_rep].Split(new char[] {','});
			if (s.Length > 2)
			{// identifies the axis placement used by the item and uses it to position the item in the scene.
				// s[1] is the first item of the shape representation's list; if it is an
				// AXIS2_PLACEMENT_3D, it replaces the first placement found in the file.
				string axis2 = s[1].Trim(new char[] {' ', '(', ')', '#', '\t'});
				int axis_unified;
				if ((int.TryParse(axis2, out axis_unified)) && (axis_unified > 0) && (axis_unified < this.Count)
				&& this[axis_unified] != null && this[axis_unified].ToLower().StartsWith("axis2_placement_3d"))
					axis_ref = axis_unified;
			}
			// Entity #41 must already contain "(#37"; the placement about to be added at index
			// Count is inserted right after #37.
			this[41] = this[41].Replace("(#37", "(#37,#" + this.Count);


			// With N as Count here, the placement goes to #N and refers to the point and the two
			// directions added at #N+1 to #N+3.
			this.Add("AXIS2_PLACEMENT_3D('',#" + (this.Count + 1) + ",#" + (this.Count + 2) + ",#" + (this.Count + 3) + ")");
			this.Add("CARTESIAN_POINT(''," + origin + ")");
			this.Add("DIRECTION(''," + ZDir + ")");
			this.Add("DIRECTION(''," + YDir + ")");
			this.Add("NEXT_ASSEMBLY_USAGE_OCCURRENCE('" + name + ":1',' ','" + name + ":1',#12,#" + product_def + ",' ')");
			this.Add("PRODUCT_DEFINITION_SHAPE(' ',' ',#" + (this.Count - 1) + ")");
			// Count - 6 is #N, so this transformation relates the component's placement to the new
			// one. The next entity points at this transformation, and the last points at that
			// relationship and at the shape entity at #N+5.
			this.Add("ITEM_DEFINED_TRANSFORMATION(' ',' ',#" + axis_ref + ",#" + (this.Count - 6) + ")");
			this.Add
			("(REPRESENTATION_RELATIONSHIP(' ',' ',#" + shape_rep + ",#41)" +
			 "REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION" +
			 "(#" + (this.Count - 1) + ")SHAPE_REPRESENTATION_RELATIONSHIP())");
			this.Add("CONTEXT_DEPENDENT_SHAPE_REPRESENTATION(#" + (this.Count - 1) + ",#" + (this.Count - 3) + ")");
			s = this[axis_ref].Split(new char[] {','});
			if (s.Length > 3)
			{
				// '$' marks an omitted value in STEP. An unset axis or reference direction gets a
				// new DIRECTION, (0,0,1) or (1,0,0), at the index written into it.
				if (s[2].Trim().StartsWith("$"))
				{
					s[2] = s[2].Replace("$", "#" + (this.Count));
					this.Add("DIRECTION('',(0,0,1))");
				}
				if (s[3].Trim().StartsWith("$"))
				{
					s[3] = s[3].Replace("$", "#" + (this.Count));
					this.Add("DIRECTION('',(1,0,0))");
				}
				// The entity is rebuilt from its first four comma fields, so "('',#5,$,$)" becomes
				// "('',#5,#N+9,#N+10)".
				this[axis_ref] = s[0] + "," + s[1] + "," + s[2] + "," + s[3];
			}
		}

		private static string InsertDot(string vec)
		{
			vec = vec.Replace("(", "").Replace(")", "");
			string[]  fields = vec.Split(new char[] { ',' });
			string retdot = "";
			foreach(string str in fields)
			{
				retdot += (str.Contains(".") ? str + "," : str + ".,");
			}
			return "(" + retdot.Substring(0,retdot.Length-1) +")";
		}
	} // public class StepFile

} // namespace VConfigData.FileFormats
