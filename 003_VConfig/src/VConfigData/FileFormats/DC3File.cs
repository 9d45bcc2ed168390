using System;
using System.IO;
using System.Xml;
using SlimDX;
using System.Collections;
using System.Collections.Generic;
using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.Render;
using System.Runtime.InteropServices;
using System.Linq;
using System.Drawing;
using VConfig.Graphics3D.Scene;
using System.Globalization;
using VConfigData.Graphics3D;
using VConfigData.DXUtils;

namespace VConfigData.FileFormats
{
	public partial class DC3File
	{
		/// <summary>
		/// Set of binary output streams, each with an encoder hint that tells
		/// how the stream is compressed when the file is written.
		/// </summary>
		public class BinWriters : IDisposable
		{
			public List<BinWriter> Writers = new List<BinWriter>();
			public BinWriters(List<EncoderHint> dataTypes)
			{
				foreach (EncoderHint hint in dataTypes)
				{
					Writers.Add(new BinWriter() { Hint = hint, BW = new BinaryWriter(new MemoryStream()) });
				}
			}
			public BinWriters(bool compactmodesetup)
			{
				if (compactmodesetup)
				{
					Writers.Add(new BinWriter() { Hint = EncoderHint.Int16, BW = new BinaryWriter(new MemoryStream()) });
					Writers.Add(new BinWriter() { Hint = EncoderHint.Int32, BW = new BinaryWriter(new MemoryStream()) });
					Writers.Add(new BinWriter() { Hint = EncoderHint.Int16x4, BW = new BinaryWriter(new MemoryStream()) });
				}
				else
				{
					Writers.Add(new BinWriter() { BW = new BinaryWriter(new MemoryStream()) });					
				}
			}
			public BinWriter this[int idx]
			{
				get { return Writers[idx]; }
			}
			/// <summary>
			/// Searches from the end so the most recently added overflow stream for a hint is used.
			/// If no stream has the hint, the last None stream is used, otherwise the last stream.
			/// A non-compact set has one None stream, so every hint lands in it.
			/// </summary>
			public int Lookup(EncoderHint datatype)
			{
				for (int i = Writers.Count - 1; i >= 0; i--)
				{
					if (Writers[i].Hint == datatype) return i;
				}
				for (int i = Writers.Count - 1; i >= 0; i--)
				{
					if (Writers[i].Hint == EncoderHint.None) return i;
				}
				return Writers.Count - 1;
			}
			/// <summary>
			/// Starts a new stream with the same hint once a stream would pass 700 MB. Positions
			/// are stored and emitted as int, so one stream must stay well below int.MaxValue.
			/// </summary>
			public int Allocate(int bytesize, EncoderHint datatype)
			{
				int idx=Lookup(datatype);
				if (Writers[idx].Length + bytesize > (int)(700e6))
				{
					Writers.Add(new BinWriter() { 
						BW = new BinaryWriter(new MemoryStream()),
						Hint=Writers[idx].Hint
					});
					return Writers.Count - 1;
				}
				return idx;
			}

			public void Dispose()
			{
				foreach (var w in Writers)
				{
					w.Close();
				}
				Writers.Clear();
			}
			
		}
		public class BinWriter
		{
			public BinaryWriter BW;
			public EncoderHint Hint;
			public void Close()
			{
				BW.Close();
				BW.Dispose();
			}
			public int Position { get { return (int)BW.BaseStream.Position; } }
			public int Length { get { return (int)BW.BaseStream.Length; } }
		}
		public enum EncoderHint
		{
			None=0, Int16 = 1, Int32 = 2, Int16x4=3, Int16x2=4, Int32x2=5, Float32x2=6, Float32x3=7, Int8x8=8
		}
		public class OutputTooLargeException : Exception { public OutputTooLargeException() { } }

		/// <summary>
		/// Format for render nodes.  The "SeparateMaterials" format
		/// makes for a not-too-corrupt scene graph if viewed in
		/// an old scene graph viewer, but can't have more than one
		/// material per node.
		/// </summary>
		public enum RenderNodeFormat
		{
			SEPARATEMATERIALS, VERSION2 
		}

		/// <summary>
		/// Save a scene in the DC3 file format.  Saves using vertex and triangle compression
		/// </summary>
		/// <param name="filename">Destination filename</param>
		/// <param name="in_scene">Scene to write</param>
		/// <param name="lights">Lights to write</param>
		public static void SaveScene(string filename, Scene in_scene, List<LightSource> lights)
		{
			using (BinWriters bws = new BinWriters(false))
			{
				MemoryStream sw = new MemoryStream();
				XmlTextWriter xw = new XmlTextWriter(sw, System.Text.Encoding.ASCII);
				
				xw.WriteStartDocument();
				xw.WriteStartElement("Scene");
				xw.WriteStartElement("Shape");
				WriteLights(xw, lights);
				xw.WriteStartElement("Children");
				WriteScene(xw, bws, in_scene);
				xw.WriteEndElement();
				xw.WriteEndElement();
				// Stream elements must sit directly under Scene, because ReadBinaries reads
				// "Scene/Stream". The buffers are encoded in place here, so nothing may write to
				// bws afterwards.
				EncodeStreamsForCompression(xw, bws);
				xw.WriteEndElement();
				xw.WriteEndDocument();
				xw.Flush();
				ZipStreams(bws, sw, filename);
				xw.Close();
			}
		}

		/// <summary>
		/// Save an instancebase node in the DC3 file format
		/// </summary>
		/// <param name="filename">Filename to write</param>
		/// <param name="node">Instance base node ("take a snapshot of the scene graph")</param>
		public static void SaveInstanceBase(string filename, InstanceBase node)
		{
			using (var bws = new BinWriters(false))
			{

				MemoryStream sw = new MemoryStream();
				XmlTextWriter xw = new XmlTextWriter(sw, System.Text.Encoding.ASCII);

				xw.WriteStartDocument();
				xw.WriteStartElement("Scene");
				int tmp = 0;

				WriteInstanceNode(xw, bws, node, ref tmp, true);
				

				EncodeStreamsForCompression(xw, bws);
				xw.WriteEndElement();
				xw.WriteEndDocument();
				xw.Flush();
				ZipStreams(bws, sw, filename);
			}

		}

		/// <summary>
		/// Writes a render node in the cut-down DC3 format
		/// </summary>
		/// <param name="filename">Path to file to write</param>
		/// <param name="format">Format to use, either separate materials or version2</param>
		/// <param name="node">Node to export</param>
		public static void SaveRenderNode(string filename, RenderNodeFormat format, RenderNode node)
		{
			// The compact set holds three streams in the order Int16, Int32, Int16x4, so Lookup
			// sends index, ID and coordinate data to separately encoded streams.
			using (var bws = new BinWriters(true))
			using (var ms_out = new MemoryStream())
			{
				XmlTextWriter output_writer = new XmlTextWriter(ms_out, System.Text.Encoding.ASCII);

				output_writer.WriteStartDocument();
				output_writer.WriteStartElement("Scene");
				output_writer.WriteAttributeString("compact", "True");
				if (format == RenderNodeFormat.VERSION2) output_writer.WriteAttributeString("version", "2");
				int tmp = 0;

				WriteRenderNode(output_writer, bws, node, format, ref tmp);


				EncodeStreamsForCompression(output_writer, bws);
				output_writer.WriteEndElement();
				output_writer.WriteEndDocument();
				output_writer.Flush();
				ZipStreams(bws, ms_out, filename);
			}
		}

		/// <summary>
		/// Writes a link to a binary element into the binary stream
		/// The link write consists of an element of the form:
		/// &lt;bindata offset="(offset)" entries="(num_entries)" format="(format_code)" /&gt;
		/// </summary>
		/// <param name="xw">XML writer</param>
		/// <param name="bws">BinaryWriter encoder available</param>
		/// <param name="entries">The number of entries</param>
		/// <param name="format">The format code for the binary element</param>
		public static void WriteBinLink(XmlWriter xw, BinWriters bws, int entries, string format, int bwidx=0)
		{
			// The offset is taken before any data is written, so callers must call this right
			// after Allocate and before writing the entries.
			long offset = bws[bwidx].Position;
			if (offset > 700000000 && bws[bwidx].BW.BaseStream is MemoryStream)
			{
				//Grow large memory streams by about a tenth instead of letting the capacity double
				var m = bws[bwidx].BW.BaseStream as MemoryStream;
				long reqByteLength = m.Length + 12 * entries;
				if (reqByteLength > m.Capacity)
				{
					// Example: a 800 MB stream needing 12 MB more grows to about 893 MB, not 1.6
					// GB. The cap keeps the capacity a valid int.
					int newcapacity = Math.Max(m.Capacity, (int)Math.Min(int.MaxValue - 56, reqByteLength * 11 / 10));
					m.Capacity = newcapacity;
				}
			}
			// Stream 0 is written as a bare offset, and any other stream as "index:offset", e.g.
			// "2:4096". DataSet.Get parses both forms.
			if (bwidx > 0)
			{
				xw.WriteAttributeString("offset", bwidx.ToString() + ":" + offset.ToString());
			}
			else xw.WriteAttributeString("offset", offset.ToString());
			xw.WriteAttributeString("entries", entries.ToString());
			xw.WriteAttributeString("format", format);
		}

		/// <summary>
		/// Writes the element Array as an integer array binary link write
		/// </summary>
		/// <param name="xw">Xml xriter to write out</param>
		/// <param name="bws">Binary writers</param>
		/// <param name="shortindices">Writes using a short data type instead of an int, only valid if all values fit in 16 bits</param>
		/// <param name="array">Array to write out</param>
		/// <param name="skipforth">Skips the fourth element in each group of 4</param>
		/// <param name="unsigned">Writes the data as unsigned ints if true, ints if false</param>
		public static void WriteIntArray(XmlWriter xw, BinWriters bws, bool shortindices, int[] array, bool skipforth, bool unsigned)
		{

			string format = "1" + (unsigned ? "u" : "i") + (shortindices ? "16" : "32");
			// With skipforth, only three of every four values are written, so entries is
			// Length/4*3. A trailing partial group of fewer than four is still written in full.
			int skipcount = skipforth ? array.Length / 4 * 3 : array.Length;
			int geocoord = bws.Allocate((shortindices ? skipcount*2 : skipcount*4), shortindices ? EncoderHint.Int16 : EncoderHint.Int32);
			WriteBinLink(xw, bws, skipcount, format, geocoord);
			for (int i=0;i<array.Length;++i)
			{
				if (skipforth && (i & 3) == 3) continue;
				if (unsigned)
				{
					if (shortindices)
					{
						bws[geocoord].BW.Write((ushort)array[i]);
					}
					else
					{
						bws[geocoord].BW.Write((uint)array[i]);
					}
				}
				else
				{
					if (shortindices)
					{
						bws[geocoord].BW.Write((short)array[i]);
					}
					else
					{
						bws[geocoord].BW.Write(array[i]);
					}
				}
			}
		}
		
		/// <summary>
		/// Writes geometry data for an item_geo - bounding boxes and normalization parameters not written
		/// </summary>
		/// <param name="xw">Xml stream to write to</param>
		/// <param name="bws">Stream sets to write to</param>
		/// <param name="geo"></param>
		public static void WriteGeometry(XmlWriter xw, BinWriters bws, ItemGeometry geo)
		{
			// Indices are written as signed 16-bit only when every vertex index is at most 32767.
			bool geoIsShort = geo.vertices.Length < 32768;
			if (!geoIsShort) GC.Collect();    //Dirty hack to get rid of old memorystreams

			xw.WriteStartElement("Geometry");
			if (geo.creaseAngle != ItemGeometry.DefaultCreaseAngle)
			{
				xw.WriteAttributeString("creaseangle", geo.creaseAngle.ToString());
			}
            //Write the texture coordinate indices
			if (!geo.DXReadyMesh)
			{
				if (geo.tex_coord_index != null)
				{
					xw.WriteStartElement("TexCoordIndices");
					WriteIntArray(xw, bws, geoIsShort, geo.tex_coord_index, false, false);
					xw.WriteEndElement();
				}
			}
			else xw.WriteAttributeString("dxready", geo.DXReadyMesh.ToString());

			//Write the triangle indices
			xw.WriteStartElement("TriangleIndices");
			WriteIntArray(xw, bws, geoIsShort, geo.faces, false,false);
			xw.WriteEndElement();

			//Write the main polygon (or vertex, or other object) ids
			if (geo.faceids != null)
			{
				xw.WriteStartElement("PolygonIds");
				WriteIntArray(xw, bws, false, geo.faceids, false,false);
				xw.WriteEndElement();
			}

			xw.WriteStartElement("Coordinates");
			int geocoord = bws.Allocate(geo.vertices.Length * 4 * 3,EncoderHint.None);
			WriteBinLink(xw, bws, geo.vertices.Length, "3f32", geocoord);
			foreach (var v in geo.vertices)
			{
				bws[geocoord].BW.Write(v.X);
				bws[geocoord].BW.Write(v.Y);
				bws[geocoord].BW.Write(v.Z);
			}

            
			xw.WriteEndElement();
			if (geo.tex_vertices != null)
			{
				xw.WriteStartElement("TextureCoordinates");
				int tc1 = bws.Allocate(geo.tex_vertices.Length * 4 * 2, EncoderHint.None);
				WriteBinLink(xw, bws, geo.tex_vertices.Length, "2f32", tc1);
				foreach (var t in geo.tex_vertices)
				{
					bws[tc1].BW.Write(t.X);
					bws[tc1].BW.Write(t.Y);
				}
				xw.WriteEndElement();
			}
			if (geo.tex_vertices2 != null)
			{
				xw.WriteStartElement("TextureCoordinates2");
				int tc1 = bws.Allocate(geo.tex_vertices2.Length * 4 * 2, EncoderHint.None);
				WriteBinLink(xw, bws, geo.tex_vertices2.Length, "2f32", tc1);
				foreach (var t in geo.tex_vertices2)
				{
					bws[tc1].BW.Write(t.X);
					bws[tc1].BW.Write(t.Y);
				}
				xw.WriteEndElement();
			}
			if (geo.normals != null)
			{
				xw.WriteStartElement("Normals");
				int norm = bws.Allocate(geo.normals.Length * 4 * 3, EncoderHint.None);
				WriteBinLink(xw, bws, geo.normals.Length, "3f32", norm);
				foreach (var n in geo.normals) { 
					bws[norm].BW.Write(n.X);
					bws[norm].BW.Write(n.Y);
					bws[norm].BW.Write(n.Z);
				}
				
				xw.WriteEndElement();
			}
			xw.WriteEndElement();
		}

		/// <summary>
		/// Writes the material out
		/// </summary>
		/// <param name="sw"></param>
		/// <param name="bws"></param>
		/// <param name="item_material"></param>
		public static void WriteMaterial(XmlWriter sw, BinWriters bws, ItemMaterial item_material)
		{
			if (item_material == null) return;
			sw.WriteStartElement("Material");
			sw.WriteAttributeString("name", item_material.Name);
			sw.WriteStartElement("MaterialParams");
			sw.WriteAttributeString("diffuse", item_material.Diffuse.R + " " + item_material.Diffuse.G + " " + item_material.Diffuse.B);
			sw.WriteAttributeString("ambient", item_material.Ambient.R + " " + item_material.Ambient.G + " " + item_material.Ambient.B);
			if (item_material.Emission != Color.Black) 
				sw.WriteAttributeString("emmision", item_material.Emission.R + " " + item_material.Emission.G + " " + item_material.Emission.B);
			sw.WriteAttributeString("specular", item_material.Specular.R + " " + item_material.Specular.G + " " + item_material.Specular.B);
			sw.WriteAttributeString("power", item_material.Power.ToString());
			if (item_material.TransparencyPercent > 0.0f) sw.WriteAttributeString("transparency", (item_material.TransparencyPercent * 0.01f).ToString(DB.nfi));
			if (item_material.IsTransparent) sw.WriteAttributeString("is_transparent", (item_material.IsTransparent).ToString());
			if (item_material.IsWireFrame) sw.WriteAttributeString("is_wireframe", (item_material.IsWireFrame).ToString());
			if (item_material.TextureFilename != "") sw.WriteAttributeString("texture", item_material.TextureFilename);
			sw.WriteEndElement();
			sw.WriteEndElement();
		}


		/// <summary>
		/// Writes a transformation to the output structure file
		/// </summary>
		/// <param name="xw">Xml stream to write to</param>
		/// <param name="mat"></param>
		public static void WriteTransform(XmlWriter xw, Matrix mat)
		{
			Transform st = new Transform();
			st.SetTransform(mat, false);
			WriteTransform(xw, st);
		}
		private static void WriteTransform(XmlWriter xw, Transform st)
		{
			bool writetranslate = st.Translate.Vec.Length() > 0.0;
			bool writerotate = st.Rotate.Angle != 0;
			bool writescale = st.Scale.X != 1.0f || st.Scale.Y != 1.0f || st.Scale.Z != 1.0f;
			// An identity transform writes no element, and ReadTransformation returns identity
			// when the element is absent.
			if (!(writetranslate || writerotate || writescale)) return;
			xw.WriteStartElement("Transformation");
			if (writetranslate)
			{
				xw.WriteAttributeString("translation", st.Translate.X.ToString(DB.nfi) + " " + st.Translate.Y.ToString(DB.nfi) + " " + st.Translate.Z.ToString(DB.nfi));
			}
			if (writerotate)
			{
				xw.WriteAttributeString("rotation", st.Rotate.Axis.X.ToString(DB.nfi) + " " + st.Rotate.Axis.Y.ToString(DB.nfi) + " " + st.Rotate.Axis.Z.ToString(DB.nfi) + " " + st.Rotate.Angle.ToString(DB.nfi));
			}
			if (writescale)
			{
				xw.WriteAttributeString("scale", st.Scale.X.ToString(DB.nfi) + " " + st.Scale.Y.ToString(DB.nfi) + " " + st.Scale.Z.ToString(DB.nfi));
			}
			xw.WriteEndElement();
		}

		/// <summary>
		/// Write lights out
		/// </summary>
		/// <param name="xw">Xml steram to write to</param>
		/// <param name="lights"></param>
		private static void WriteLights(XmlWriter xw, List<LightSource> lights)
		{
			foreach (var light in lights)
			{
				light.Save(xw);
			}
		}
		private static void WriteInstanceNode(XmlWriter xw, BinWriters bws, InstanceBase node, ref int dummynodeid, bool writelights=false)
		{
			xw.WriteStartElement("Shape");
			// The counter is passed by ref, so generated names stay unique across the whole
			// recursive walk.
			xw.WriteAttributeString("name", (node.Name == "" ? "node" + (dummynodeid++).ToString() : node.Name));
			WriteTransform(xw, node.transform);

			if (writelights)
			{
				WriteLights(xw, node.LightSources);
			}
			InstanceNode inode;
			if ((inode = node as InstanceNode) != null)
			{
				if (inode.geometry != null)
				{
					if (inode.Material != null)
					{
						WriteMaterial(xw, bws, inode.Material.item_material);
					}
					WriteGeometry(xw, bws, inode.geometry);
				}
			}
			if (node.Children.Count > 0)
			{
				xw.WriteStartElement("Children");
				foreach (var c in node.Children)
				{
					WriteInstanceNode(xw, bws, c, ref dummynodeid);
				}
				xw.WriteEndElement();
			}
			xw.WriteEndElement();
		}

		static protected BoundingSphere CalculateRitterInspired(BoundingBox bb, IEnumerable<Vector3> aPoints)
		{
			// http://www.realtimerendering.com/intersections.html
			Vector3 boxCenter = (bb.Maximum + bb.Minimum) * 0.5f;
			// Initial center is AABB's.
			Vector3 center = boxCenter;
			// Initial radius is half the largest box dimension.
			float dx = bb.Maximum.X - bb.Minimum.X, dy = bb.Maximum.Y - bb.Minimum.Y, dz = bb.Maximum.Z - bb.Minimum.Z;
			float halfdiag = Math.Max(dx, Math.Max(dy, dz)) * 0.5f;
			float radius = halfdiag;
			foreach (var vPoint in aPoints)
			{
				float len = (vPoint - center).Length();
				// Update sphere to include a point outside the current radius.
				if (len > radius)
				{
					// Make radius equal to current plus new distances.
					radius = (radius + len) * 0.5f;
					float dt = len - radius;
					center = (radius * center + dt * vPoint) / len;

				}
				halfdiag = Math.Max(halfdiag, (vPoint - boxCenter).Length());
			}
			// halfdiag ends as the farthest distance of any point from the box center, so the
			// box-centered sphere also encloses every point. It is returned when smaller than the
			// grown sphere.
			if (halfdiag < radius) return new BoundingSphere(boxCenter, halfdiag);

			return new BoundingSphere(center, radius);
		}

		/// <summary>
		/// Encodes RenderNodes.  This writer differs from the others that take input from the ISS scene, specifically instanced materials.
		/// To save on loating the mesh, the Normalization occurs outside of the floater, and we store bounding boxes/spheres to speed intersection tests
		/// </summary>
		private static void WriteRenderNode(XmlWriter xw, BinWriters bws, RenderNode node, RenderNodeFormat renderNodeFormat, ref int dummynodeid)
		{
			xw.WriteStartElement("Shape");
			xw.WriteAttributeString("name", (node.Material != null && node.Material.Name != "" ? node.Material.Name : "node" + (dummynodeid++).ToString()));
			WriteTransform(xw, node.Transform);

			if (node.CPUMesh == null && node.Mesh != null) throw new Exception("Need CPUMesh for export");

			if (node.CPUMesh != null)
			{
				if (renderNodeFormat == RenderNodeFormat.VERSION2)
				{
					if (node.GroupOfMaterials != null)
					{
						bool singlePlacement=true;
						//Materials are stored in the top three bits of the face ID
						if (node.CPUMesh.FaceIDs != null) { foreach (var faceId in node.CPUMesh.FaceIDs) { if ((faceId & 0xE0000000) != 0) { singlePlacement = false; break; } } }

						foreach (var mat in node.GroupOfMaterials) { WriteMaterial(xw, bws, mat); if (singlePlacement) break; }
					}
				}
				else
				{
					if (node.Material != null)
					{
						WriteMaterial(xw, bws, node.Material);
					}
				}

				// Triangle indices are written as unsigned 16-bit, so a mesh may have at most
				// 65535 vertices.
				if (node.CPUMesh.Positions.Length > ushort.MaxValue) { throw new Exception("Too many vertices (" + node.CPUMesh.Positions.Length + ") in mesh for short"); }
				xw.WriteStartElement("Geometry");
				xw.WriteAttributeString("dxready", "True");
				BoundingBox bb = BoundingBox.FromPoints(node.CPUMesh.Positions);
				BoundingSphere bs = CalculateRitterInspired(bb, node.CPUMesh.Positions);
				// Rounding to "0.##" can move a bound by up to 0.005, and "0.###" by up to 0.0005.
				// The box is padded by that much first, so the rounded box still contains every
				// vertex and the version 2 normalization keeps points within [-1,1].
				Vector3 margin = new Vector3(0.005f, 0.005f, 0.005f);
				string floatFormat = "0.##";
				if (bs.Radius < 100.0f) { floatFormat += "#"; margin *= 0.1f; }
				xw.WriteAttributeString("boundingcenter", ToolsIO.Vector3ToString(bs.Center,"0.###"));
				xw.WriteAttributeString("boundingradius", bs.Radius.ToString(floatFormat,DB.nfi));
				var bbmin = ToolsIO.Vector3ToString(bb.Minimum - margin, floatFormat);
				var bbmax = ToolsIO.Vector3ToString(bb.Maximum + margin, floatFormat);
				// The written bounding box strings are parsed back so that the normalization below
				// uses exactly the rounded values a reader will see. In version 2 the loader
				// rebuilds center and radius from bbmin/bbmax (see ExtractNormalization in
				// LoadIDShape). Using the unrounded box here would make the decoded positions
				// drift.
				var bbmin2 = ToolsIO.ParseVector3(bbmin);
				var bbmax2 = ToolsIO.ParseVector3(bbmax);
				xw.WriteAttributeString("bbmin", bbmin);
				xw.WriteAttributeString("bbmax", bbmax);
				
				if (node.TriangleArea > 0.0f)
					xw.WriteAttributeString("trianglearea", node.TriangleArea.ToString(floatFormat, DB.nfi));
				if (node.LargestTriangleArea > 0.0f)
					xw.WriteAttributeString("largesttriangle", node.LargestTriangleArea.ToString(floatFormat, DB.nfi));
				if (node.SubMeshes != null && node.SubMeshes.Count > 1)
				{
					foreach (var vIDbbPair in node.SubMeshes)
					{
						xw.WriteStartElement("SubMesh");
						xw.WriteAttributeString("idxlow", vIDbbPair.IdxLow.ToString());
						xw.WriteAttributeString("idxhigh", vIDbbPair.IdxHigh.ToString());
						xw.WriteAttributeString("bbmin", ToolsIO.Vector3ToString(vIDbbPair.LocalBoundingBox.min, floatFormat));
						xw.WriteAttributeString("bbmax", ToolsIO.Vector3ToString(vIDbbPair.LocalBoundingBox.max, floatFormat));
						xw.WriteEndElement();
					}
				}

				xw.WriteStartElement("TriangleIndices");
				WriteIntArray(xw, bws, true, node.CPUMesh.Indices, false, true);
				xw.WriteEndElement();

				if (node.CPUMesh.FaceIDs != null) //Write out element IDS
				{
					//Face IDs are per triangle; spread them onto the vertices of each triangle
					int[] vertexIDs = new int[node.CPUMesh.Positions.Length];
					for (int i = 0; i < node.CPUMesh.FaceIDs.Length; i++)
					{
						int faceID = node.CPUMesh.FaceIDs[i];
						vertexIDs[node.CPUMesh.Indices[i * 3 + 0]] = faceID;
						vertexIDs[node.CPUMesh.Indices[i * 3 + 1]] = faceID;
						vertexIDs[node.CPUMesh.Indices[i * 3 + 2]] = faceID;
					}
					xw.WriteStartElement("VertexIds");
					WriteIntArray(xw, bws, false, vertexIDs, false, true);
					xw.WriteEndElement();
				}



				if (node.ContainedIDs != null)		//Write IDs that are contained by this mesh
				{
					xw.WriteStartElement("ContainedIds");
					// The flag is set when some ID exceeds 65535. It is passed negated, so 16-bit
					// output is chosen only when every ID fits.
					bool shortindices = false;
					foreach (int element in node.ContainedIDs) {
						if (element > ushort.MaxValue) { shortindices = true; break; }
					}
					WriteIntArray(xw, bws, !shortindices, node.ContainedIDs, false, true);
					xw.WriteEndElement();
				}

				xw.WriteStartElement("Coordinates");
				bool includenormals = node.CPUMesh.Normals != null;
				xw.WriteAttributeString("includesnormals",includenormals.ToString());
				int geocoord = bws.Allocate(node.CPUMesh.Positions.Length * 8, EncoderHint.Int16x4);
				WriteBinLink(xw, bws, node.CPUMesh.Positions.Length, "4in16", geocoord);
				short normalization = 0;
				float accuracy_goal = 0.0008f;
				Vector3 dx = bbmax2 - bbmin2;
				// SEPARATEMATERIALS normalizes by the bounding sphere, and VERSION2 by the rounded
				// bounding box (half its largest side, about its center). The loader must use the
				// same choice.
				float normal_radius = renderNodeFormat == RenderNodeFormat.SEPARATEMATERIALS ? bs.Radius : Math.Max(dx.X, Math.Max(dx.Y, dx.Z))*0.5f;
				Vector3 normal_center = renderNodeFormat == RenderNodeFormat.SEPARATEMATERIALS ? bs.Center : (bbmax2 + bbmin2) * 0.5f;
				for (int i = 0; i < 15 && (((((long)normalization) * normal_radius) / short.MaxValue) * 2.0f) < accuracy_goal; normalization = (short)((normalization << 1) + 1), ++i) { }
				normalization = (short)~(normalization >> 1);
				for (int i = 0; i < node.CPUMesh.Positions.Length; i++)
				{
					// Maps a point within normal_radius of normal_center to [-32767,32767]. The
					// reader multiplies by 1/32767, then by the radius, then adds the center.
					Vector3 value = (node.CPUMesh.Positions[i] - normal_center) * short.MaxValue / normal_radius;
					short x = (short)value.X;
					short y = (short)value.Y;
					short z = (short)value.Z;
					x &= normalization;
					y &= normalization;
					z &= normalization;
					bws[geocoord].BW.Write(Math.Min(short.MaxValue, Math.Max(short.MinValue,x)));
					bws[geocoord].BW.Write(Math.Min(short.MaxValue, Math.Max(short.MinValue, y)));
					bws[geocoord].BW.Write(Math.Min(short.MaxValue, Math.Max(short.MinValue, z)));
					if (includenormals)
					{
						// Each normal component is mapped from [-1,1] to [0,128]. X and Y are
						// clamped to 7 bits each (bits 0-6 and 7-13), and bit 14 (0x4000) records
						// that Z is negative. The reader rebuilds |Z| as sqrt(1-x²-y²). Example:
						// (0,0,-1) becomes 64 + (64<<7) + 0x4000 = 24640.
						Vector3 n = Vector3.Normalize(node.CPUMesh.Normals[i]) * 64.0f + new Vector3(64, 64, 64);
						int n2 = Math.Min(127, Math.Max(0, (int)n.X)) + (Math.Min(127, Math.Max(0, (int)n.Y)) << 7) + (n.Z < 64.0f?0x4000:0);
						bws[geocoord].BW.Write((short)n2);
					}
					else
					{
						// Every vertex always takes four shorts, so the Int16x4 stream stays a
						// whole number of 4-short groups, as the interleave in
						// EncodeStreamsForCompression requires.
						bws[geocoord].BW.Write((short)0);
					}

				}
				xw.WriteEndElement();
				xw.WriteEndElement();
			}

			if (node.Children.Count > 0)
			{
				xw.WriteStartElement("Children");
				foreach (var c in node.Children)
				{
					WriteRenderNode(xw, bws, c, renderNodeFormat, ref dummynodeid);
				}
				xw.WriteEndElement();
			}
			xw.WriteEndElement();
		}
		
		/// <summary>
		/// Merges the binary streams with a structure.xml stream and writes out the file.
		/// </summary>
		/// <param name="datas">One or more files</param>
		/// <param name="structure">Structure.xml file</param>
		/// <param name="filename">Filename to output to</param>
		public static void ZipStreams(BinWriters datas, MemoryStream structure, string filename)
		{
			foreach (BinWriter w in datas.Writers) w.BW.Flush();
			ZipStreams(datas.Writers.Select(x => (MemoryStream)x.BW.BaseStream).ToArray(), structure, filename);
		}

		/// <summary>
		/// Write out a structured file consisting of a structure definition, and one or more datafiles
		/// </summary>
		/// <param name="datas">An array of memory streams containing data</param>
		/// <param name="structure">Structure memory stream</param>
		/// <param name="filename">Output filename</param>
		public static void ZipStreams(MemoryStream[] datas, MemoryStream structure, string filename)
		{
			var zof = new OutputZipFile(filename, true);
			structure.Seek(0, SeekOrigin.Begin);
			zof.PutFile(structure, "structure.xml", true);
			for (int i = 0; i < datas.Length; ++i)
			{
				datas[i].Seek(0, SeekOrigin.Begin);
				zof.PutFile(datas[i], "data.b" + i.ToString("00"), true);
			}
			zof.Close();
		}
		
		/// <summary>
		/// Writes scene to the output file
		/// </summary>
		/// <param name="xw">Xml scream to write to</param>
		/// <param name="bws">Binary data streams available</param>
		/// <param name="in_scene">Scene to write out</param>
		static private void WriteScene(XmlTextWriter xw, BinWriters bws, Scene in_scene)
		{
			SceneExtractor getVis = new SceneExtractor(in_scene.item_class);
			int dummynodeid = 0;
			foreach (var node in getVis.ExtractSceneGeometry(true))
			{
				xw.WriteStartElement("Shape");
				xw.WriteAttributeString("name","node"+(dummynodeid++).ToString());
				WriteTransform(xw, node.Value);
				xw.WriteStartElement("Children");
				WriteInstanceNode(xw, bws, node.Key, ref dummynodeid);
				xw.WriteEndElement();
				xw.WriteEndElement();
			}
		}

		/// <summary>
		/// Writes the binary streams to the output file
		/// </summary>
		/// <param name="xw">Destination xml document</param>
		/// <param name="bws">Wherein all vertex and index information is output to</param>
		public static void EncodeStreamsForCompression(XmlWriter xw, BinWriters bws)
		{
			// The stream index i becomes the data.bNN name, and the Stream elements must appear in
			// that order. ReadBinaries builds its list from them, so the index in each
			// "index:offset" link matches.
			for (int i = 0; i < bws.Writers.Count; ++i)
			{
				var data = bws[i];
				xw.WriteStartElement("Stream");
				xw.WriteAttributeString("file", "data.b" + i.ToString("00"));
				// The buffer is transformed in place. This must run after all geometry has been
				// written and before ZipStreams, since later writes would not be encoded.
				data.BW.Flush();
				switch (data.Hint)
				{
					case EncoderHint.Int8x8:
						{
							int length = data.Length;
							var membuf_8 = ((MemoryStream)data.BW.BaseStream).GetBuffer();
							xw.WriteAttributeString("interleave8x8", "true");
							byte[] tempcopy = new byte[length];
							Buffer.BlockCopy(membuf_8, 0, tempcopy, 0, length);
							for (int j = 0; j < length; j += 8)
							{
								membuf_8[j / 8 + 0] = tempcopy[j + 0];
								membuf_8[j / 8 + (length / 8) * 1] = tempcopy[j + 1];
								membuf_8[j / 8 + (length / 8) * 2] = tempcopy[j + 2];
								membuf_8[j / 8 + (length / 8) * 3] = tempcopy[j + 3];
								membuf_8[j / 8 + (length / 8) * 4] = tempcopy[j + 4];
								membuf_8[j / 8 + (length / 8) * 5] = tempcopy[j + 5];
								membuf_8[j / 8 + (length / 8) * 6] = tempcopy[j + 6];
								membuf_8[j / 8 + (length / 8) * 7] = tempcopy[j + 7];
							}
							xw.WriteAttributeString("delta8", "true");
							for (int j = length - 1; j > 0; --j)
							{
								membuf_8[j] -= membuf_8[j - 1];
							}

						}
						break;
					case EncoderHint.Int16:
					case EncoderHint.Int16x4:
						{
							int actuallength = data.Length / 2;
							var membuf_16 = new MixBuffer() { Bytes = ((MemoryStream)data.BW.BaseStream).GetBuffer() }.Shorts;
							if (data.Hint == EncoderHint.Int16x4)
							{
								xw.WriteAttributeString("interleave16x4", "true");
								short[] tempcopy = new short[actuallength];
								Buffer.BlockCopy(membuf_16, 0, tempcopy, 0, actuallength * 2);
								for (int j = 0; j < actuallength; j += 4)
								{
									membuf_16[j / 4 + (actuallength / 4) * 0] = tempcopy[j + 0];
									membuf_16[j / 4 + (actuallength / 4) * 1] = tempcopy[j + 1];
									membuf_16[j / 4 + (actuallength / 4) * 2] = tempcopy[j + 2];
									membuf_16[j / 4 + (actuallength / 4) * 3] = tempcopy[j + 3];
								}
							}
							xw.WriteAttributeString("delta16", "true");
							// Runs backwards so each element is reduced by the original value
							// before it, not by an already-differenced one. The reader restores
							// values with a forward running sum.
							for (int j = actuallength - 1; j > 0; --j)
							{
								membuf_16[j] -= membuf_16[j - 1];
							}


						}
						break;
					case EncoderHint.Int32:
						{
							int actuallength = data.Length / 4;
							var membuf_32 = new MixBuffer() { Bytes = ((MemoryStream)data.BW.BaseStream).GetBuffer() }.Ints;
							xw.WriteAttributeString("delta32", "true");
							for (int j = actuallength - 1; j > 0; --j)
							{
								membuf_32[j] -= membuf_32[j - 1];
							}
						}
						break;

				}
				xw.WriteEndElement();
			}
		}

		/// <summary>
		/// The three array fields share one reference, so the same buffer can be read as shorts or
		/// ints without copying. The Length of the Shorts or Ints view is still the byte count, so
		/// loops use lengths computed from the stream instead.
		/// </summary>
		[StructLayout(LayoutKind.Explicit,Pack=2)]
		private class MixBuffer
		{
			[FieldOffset(0)]
			public byte[] Bytes;
			[FieldOffset(0)]
			public short[] Shorts;
			[FieldOffset(0)]
			public int[] Ints;
		}

		/// <summary>
		/// Gets number of triangles and meshes in the structure file
		/// </summary>
		/// <param name="filename">Source file</param>
		/// <param name="polys">Number of polys out</param>
		/// <param name="meshes">Number of meshes out</param>
		public static void GetStats(string filename, out int polys, out int meshes)
		{
			var structurefile = Zip.ReadFile(filename, "structure.xml");
			var structure = new XmlDocument();
			structure.Load(structurefile);
			structurefile.Close();

			polys = 0; meshes = 0;
			foreach (XmlNode geonode in structure.SelectNodes("descendant::TriangleIndices"))
			{
				// Each TriangleIndices element holds three entries per triangle.
				polys += ToolsIO.GetIntValue(geonode, "entries") / 3;
				++meshes;
			}
		}
		/// <summary>
		/// Loads a DC3 file
		/// </summary>
		/// <param name="filename">File to load</param>
		/// <param name="rootnode">Root node of loaded geometry (null if the file does not exist)</param>
		/// <param name="loadtextures">Whether or not to load textures</param>
		/// <param name="flags">Provide load flags that will store vertex ids in normals or texcoords, expand the model to remove vertex sharing, or load the model into a single GPU-renderable vertex buffer with normals and positions pre-scaled and packed</param>
		/// <param name="id_offset">Offsets ids by an amount</param>
		/// <param name="file_mapping">Provides a mapping reassigning texture filenames</param>
		/// <returns></returns>
		public static bool Load(string filename, out InstanceBase rootnode, bool loadtextures = true, LoadFlags flags=LoadFlags.NONE, int id_offset=0, Dictionary<string,string> file_mapping = null)
		{
			if (!File.Exists(filename))
			{
				rootnode = null;
				return false;
			}
			var structurefile = Zip.ReadFile(filename, "structure.xml");
			if (structurefile == null)
				throw new Exception("Could not read structure.xml from " + filename);
			var structure = new XmlDocument();
			structure.Load(structurefile);
			structurefile.Close();

			var binaries = ReadBinaries(filename, structure);
			bool result = Load(structure, binaries, out rootnode, loadtextures, flags, id_offset, file_mapping);
			foreach (var bin in binaries) bin.Dispose(); //Release binary streams
			return result;
		}


		/// <summary>
		/// Load assistent method intended to be used standalone when the XmlDocument and Binary datasets are already in memory
		/// </summary>
		/// <param name="doc">Document containing scene structure</param>
		/// <param name="binaries">Binary reader streams</param>
		/// <param name="root_node">Root node</param>
		/// <param name="loadtextures">Whether to load textures</param>
		/// <param name="flags">Provide load flags that will store vertex ids in normals or texcoords, expand the model to remove vertex sharing, or load the model into a single GPU-renderable vertex buffer with normals and positions pre-scaled and packed</param>
		/// <param name="id_offset">Offsets the IDs by an amount</param>
		/// <param name="file_mapping">Provides a mapping reassigning texture filenames</param>
		/// <returns>True</returns>
		public static bool Load(XmlDocument doc, List<BinaryReader> binaries, out InstanceBase root_node, bool loadtextures, LoadFlags flags = LoadFlags.NONE, int id_offset = 0, Dictionary<string, string> file_mapping=null)
		{
			root_node = new InstanceBase(null, null);
			bool isVersion2 = ToolsIO.GetIntValue(doc.SelectSingleNode("Scene"), "version") == 2;

			// The compact GPU tree is built only when requested and the file is compact or version
			// 2. The InstanceBase tree below is always built, so both may be used.
			if ((flags & LoadFlags.LOADCOMPACTGPU) > 0 && ToolsIO.GetBoolValue(doc.SelectSingleNode("Scene"), "compact") | isVersion2)
			{
				RenderNode rendernode = new RenderNode();
				
				foreach (XmlNode node in doc.SelectNodes("Scene/Shape"))
				{
					var v = isVersion2 ? LoadShapeCompactVersion2(node, binaries, id_offset) : LoadShapeCompact(node, binaries, false, id_offset);
					if (v != null)
					{
						rendernode.Children.Add(v);
					}
				}
				if (rendernode.Children.Count > 0) {
						// When it is replaced, the Shape children from the loop below are added to
						// the new root.
						root_node = new InstanceBaseWithRenderNode() {RenderNode = rendernode};
				}

				
			}
			//We also read to a transitional instancebase, so that both may be used
			foreach (XmlNode node in doc.SelectNodes("Scene/Shape"))
			{
				var v = LoadShape(node, binaries, loadtextures, flags, isVersion2 ? RenderNodeFormat.VERSION2 : RenderNodeFormat.SEPARATEMATERIALS, id_offset, file_mapping);
				if (v != null)
				{
					root_node.Children.Add(v);
				}
			}
			
			GC.Collect(); //Clean up old streams, strings
			GC.WaitForPendingFinalizers();
			return true;
		}

		/// <summary>   
		/// Reads in structural information for binary components.  This can span more than one file.
		/// </summary>
		/// <param name="filename">File to read from (should be zip'd)</param>
		protected static List<BinaryReader> ReadBinaries(string filename, XmlDocument structure)
		{
			var result = new List<BinaryReader>();
			foreach (XmlNode node in structure.SelectNodes("Scene/Stream"))
			{
				var memstream = Zip.ReadFile(filename, node.Attributes["file"].Value);
				// Reading stops at the first missing stream, so later streams are not loaded.
				if (memstream == null) break;
				int length = (int)(memstream.Length) / 2;
				var memstreamShorts = new MixBuffer() { Bytes = memstream.GetBuffer() }.Shorts;

				// Undoes the writer's delta coding before de-interleaving. The writer interleaved
				// first and then took deltas, so these steps must stay in this order.
				if (ToolsIO.GetBoolValue(node, "delta32"))
				{
					var memstreamInts = new MixBuffer() { Bytes = memstream.GetBuffer() }.Ints;
					// length counts shorts, so length/2 is the number of ints.
					for (int i = 1; i < length / 2; ++i)
					{
						memstreamInts[i] += memstreamInts[i - 1];
					}
				}
				else if (ToolsIO.GetBoolValue(node, "delta16"))
				{
					for (int i = 1; i < length; ++i)
					{
						memstreamShorts[i] += memstreamShorts[i - 1];
					}
				}

				if (ToolsIO.GetBoolValue(node, "interleave16x4"))
				{
					var tempcopy = new short[length];
					Buffer.BlockCopy(memstreamShorts, 0, tempcopy, 0, length * 2);
					for (int i = 0; i < length; i += 4)
					{
						memstreamShorts[i + 0] = tempcopy[i / 4 + (0 * (length / 4))];
						memstreamShorts[i + 1] = tempcopy[i / 4 + (1 * (length / 4))];
						memstreamShorts[i + 2] = tempcopy[i / 4 + (2 * (length / 4))];
						memstreamShorts[i + 3] = tempcopy[i / 4 + (3 * (length / 4))];
					}
				}
				result.Add(new BinaryReader(memstream));
			}
			
			// Files without Stream elements keep all binary data in a single data.bin entry.
			if (result.Count == 0)
			{
				var fallback = Zip.ReadFile(filename, "data.bin");
				if (fallback == null) throw new Exception("Could not read data.bin from " + filename);
				result.Add(new BinaryReader(fallback));
			}
			return result;
		}

		private static void ReadMaterial(XmlNode material, VarInstanceMaterial vimaterial, bool loadtextures, Dictionary<string, string> file_mapping)
		{
			if (material != null)
			{
				vimaterial.item_material = new ItemMaterial(false);
				string name = ToolsIO.GetStringValue(material, "name");
				vimaterial.Name = name;
				// Spaces and dashes become underscores and commas are removed; Name and GUIName
				// keep the original text.
				vimaterial.item_material.Name = name.Replace(" ", "_").Replace("-", "_").Replace(",", "");
				vimaterial.GUIName = name;
				XmlNode matparams = material.SelectSingleNode("MaterialParams");
				if (matparams != null)
				{
					vimaterial.item_material.Ambient = ReadColor(matparams, "ambient", Color.DarkGray);
					vimaterial.item_material.Diffuse = ReadColor(matparams, "diffuse", Color.Gray);
					// The attribute name "emmision" is shared with WriteMaterial and must be
					// spelled the same on both sides.
					vimaterial.item_material.Emission = ReadColor(matparams, "emmision", Color.Black);
					vimaterial.item_material.Specular = ReadColor(matparams, "specular", Color.DarkGray);
					vimaterial.item_material.Power = ToolsIO.GetIntValue(matparams, "power");
					vimaterial.item_material.IsTransparent = ToolsIO.GetBoolValue(matparams, "is_transparent");
					vimaterial.item_material.IsWireFrame = ToolsIO.GetBoolValue(matparams, "is_wireframe");
					// The file stores transparency as a fraction, so 0.25 becomes 25 percent;
					// WriteMaterial multiplies by 0.01.
					vimaterial.item_material.TransparencyPercent = ToolsIO.GetFloatValue(matparams, "transparency") * 100;
					vimaterial.Description = ToolsIO.GetStringValue(matparams, "texture");
					if (loadtextures)
					{
						// Mappings are keyed on the file name alone, without its directory.
						if (file_mapping != null && file_mapping.ContainsKey(Path.GetFileName(vimaterial.Description)))
							vimaterial.item_material.TextureFilename = file_mapping[Path.GetFileName(vimaterial.Description)];
						else
							vimaterial.item_material.TextureFilename = vimaterial.Description;
					}
				}
			}
		}

		/// <summary>
		/// Reads a color attribute of the form "r g b" or "a r g b".  Returns the default if the attribute is missing.
		/// </summary>
		private static Color ReadColor(XmlNode node, string name, Color defaultcolor)
		{
			if (node.Attributes[name] == null) return defaultcolor;
			int[] values = SceneGraphLoaderUtil.ParseIntList(node.Attributes[name].Value);
			// Three values are read as r g b. Four or more are read as a r g b, with any extra
			// values ignored.
			if (values.Length <= 3) return Color.FromArgb(values[0], values[1], values[2]);
			return Color.FromArgb(values[0], values[1], values[2], values[3]);
		}
			

		/// <summary>
		/// Reads a transformation from xml.  If the transformation is undefined, it returns an identity matrix.
		/// </summary>
		/// <param name="shapeelement">Shape element to read from</param>
		/// <returns>Transformation</returns>
		private static Matrix ReadTransformation(XmlNode shapeelement)
		{
			var transformation = shapeelement.SelectSingleNode("Transformation");
			if (transformation != null)
			{
				Vector3 Scale = new Vector3(1.0f, 1.0f, 1.0f);
				Vector3 Translate = new Vector3(0.0f, 0.0f, 0.0f);
				Quat Rotate = new Quat();
				if (transformation.Attributes["translation"] != null)
				{
					Translate = SceneGraphLoaderUtil.ParseVector3(transformation.Attributes["translation"].Value);
				}
				if (transformation.Attributes["rotation"] != null)
				{
					Rotate = SceneGraphLoaderUtil.ParseQuat(transformation.Attributes["rotation"].Value);
				}
				if (transformation.Attributes["scale"] != null)
				{
					Scale = SceneGraphLoaderUtil.ParseVector3(transformation.Attributes["scale"].Value);
				}
				
				return Transform.GetMatrix(Scale, Rotate, Translate);
			}
			else
			{
				return Matrix.Identity;
			}
		}

        class DataSet
        {
            public int offset;
            public int entries;
            public int streamIndex;
            public string format;
            public bool IsNormalized()
            {
                // Matches the "4in16" quantized coordinate format, whose values must be rescaled
                // after reading.
                return format.Contains("in") || format.Contains("un");
            }
			public static DataSet Get(XmlNode geonode, string name)
			{
				XmlNode n = geonode.SelectSingleNode(name);
				if (n == null) return null;
				DataSet s = new DataSet();

				var offsetstring = ToolsIO.GetStringValue(n, "offset");
				var indexOf = offsetstring.IndexOf(":");
				if (indexOf >= 0)
				{
					s.streamIndex = int.Parse(offsetstring.Substring(0, indexOf));
					// A malformed offset leaves 0 rather than throwing, while a malformed stream
					// index throws.
					int.TryParse(offsetstring.Substring(indexOf + 1), System.Globalization.NumberStyles.Integer, DB.nfi, out s.offset);
				}
				else
				{
					s.streamIndex = 0;
					int.TryParse(offsetstring, System.Globalization.NumberStyles.Integer, DB.nfi, out s.offset);
				}
				s.entries = ToolsIO.GetIntValue(n, "entries");
				s.format = ToolsIO.GetStringValue(n, "format");
				return s;
			}
			public ushort[] ReadUShortIndices(List<BinaryReader> binaries)
			{
				var br = binaries[streamIndex];
				br.BaseStream.Seek(offset, SeekOrigin.Begin);

				var result = new ushort[entries];
				if (format == "1u16")	//Int 16 packed geometry
				{
					for (int i = 0; i < entries; ++i)
					{
						result[i] = br.ReadUInt16();
					}
				}
				else throw new Exception("Unrecognized format for ushort index buffer: " + format);
				return result;
			}

			public short[] ReadShortIndices(List<BinaryReader> binaries)
			{
				var br = binaries[streamIndex];
				br.BaseStream.Seek(offset, SeekOrigin.Begin);
				short[] result;
				if (format == "1i16")
				{
					result = new short[entries];
					for (int i = 0; i < entries; ++i)
					{
						result[i] = br.ReadInt16();
					}
				}
				else if (format == "4i16" || format == "4in16")
				{
					// "4i16" and "4in16" hold four shorts per entry.
					result = new short[entries * 4];
					for (int i = 0; i < entries*4; ++i)
					{
						result[i] = br.ReadInt16();
					}
				}
				else throw new Exception("Unrecognized format for short index buffer: " + format);
				return result;
			}
			public int[] ReadIndices(List<BinaryReader> binaries)
			{
				var br = binaries[streamIndex];
				br.BaseStream.Seek((long)offset, SeekOrigin.Begin);

				var result = new int[entries];
				if (format == "1i32" || format == "1u32")	//Int 32 packed geometry
				{
					for (int i = 0; i < entries; ++i)
					{
						result[i] = br.ReadInt32();
					}
				}
				else if (format == "1i16")
				{
					for (int i = 0; i < entries; ++i)
					{
						result[i] = (int)br.ReadInt16();
					}
				}
				else if (format == "1u16")
				{
					for (int i = 0; i < entries; ++i)
					{
						result[i] = (int)(uint)br.ReadUInt16();
					}
				}
				else throw new Exception("Unrecognized format for index buffer: " + format);
				return result;
			}

			public Vector2[] ReadVector2(List<BinaryReader> binaries)
			{
				var br = binaries[streamIndex];

				if (format != "2f32") throw new Exception("Unrecognized format for vertex buffer: " + format);

				br.BaseStream.Seek(offset, SeekOrigin.Begin);
				var result = new Vector2[entries];
				for (int i = 0; i < entries; ++i)
				{
					result[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
				}
				return result;
			}
			public Vector3[] ReadVector3(List<BinaryReader> binaries)
			{
				var br = binaries[streamIndex];

				br.BaseStream.Seek(offset, SeekOrigin.Begin);
				var result = new Vector3[entries];
				if (format == "3f32")	//Float 3 packed geometry
				{
					for (int i = 0; i < entries; ++i)
					{
						result[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					}
				}
				else if (format == "4in16")	//Int 16 packed geometry
				{
					const float unpackscale = 1.0f / short.MaxValue;
					for (int i = 0; i < entries; ++i)
					{
						result[i] = new Vector3(br.ReadInt16() * unpackscale, br.ReadInt16() * unpackscale, br.ReadInt16() * unpackscale); br.ReadInt16(); //Burn extra element
					}
				}
				else throw new Exception("Unrecognized format for vertex buffer: " + format);
				return result;
			}
			public Vector3[] ReadPackedNormal(List<BinaryReader> binaries)
			{
				var br = binaries[streamIndex];
				br.BaseStream.Seek(offset, SeekOrigin.Begin);
				var result = new Vector3[entries];
				if(format == "4in16")	//Int 16 packed geometry
				{
					for (int i = 0; i < entries; ++i)
					{
						// Skips the three position shorts (4 + 2 bytes) of the 4-short vertex; the
						// fourth short holds the packed normal.
						br.ReadInt32(); br.ReadInt16(); //Skip the position
						int packedNormal = br.ReadInt16();
                        Vector3 resultI = new Vector3((packedNormal&0x7F) / 64.0f - 1, ((packedNormal >> 7) & 0x7F) / 64.0f - 1, 0);
                        resultI.Z = (float)Math.Sqrt(Math.Max(0.0f, 1.0f - (resultI.X * resultI.X + resultI.Y * resultI.Y)));
                        if ((packedNormal & 0x4000) > 0) resultI.Z = -resultI.Z;
                        result[i] = resultI;
					}
				}
				else throw new Exception("Unrecognized format for vertex buffer: " + format);
				return result;
			}

		}


		public class SimpleMesh
		{
			public int ID;
			public Vector3[] Vertices;
			public int[] Indices;
		}

        public class ElementMesh
        {
            public List<Vector3> Vertices = new List<Vector3>();
            public List<int> Indicies = new List<int>();
        }
        /// <summary>
        /// provides a mapping of ID to Vertex/Indexset. Provides a gpu-friendly
        /// mapping to ALL ids to vertex data, yet can handle 
        /// problematically large individual datasets.
        /// </summary>
        /// <param name="filename">File to poll</param>
        /// <param name="parenttransform">Parent transform to apply to objects as it is parsed</param>
        /// <param name="meshHandler">Optional handler that will take each mesh that is polled</param>
        /// <returns>List of elements containing their vertex and index data</returns>
        public static List<ElementMesh> LoadIDVertexSets(string filename, Matrix parenttransform, Action<SimpleMesh> meshHandler = null)
		{
			if (!File.Exists(filename))
			{
				return null;
			}

			var structurefile = Zip.ReadFile(filename, "structure.xml");
			if (structurefile == null)
				throw new Exception("Could not read structure.xml from " + filename);
			
			var structure = new XmlDocument();
			structure.Load(structurefile);

 			var binaries = ReadBinaries(filename, structure);

			var result = new List<ElementMesh>();

			int shapeID = 0;
			foreach (XmlNode shapeelement in structure.SelectNodes("Scene/Shape"))
			{
				LoadIDShape(shapeelement, binaries, parenttransform, meshHandler, result, ref shapeID);
			}
			structurefile.Dispose();
			foreach (var br in binaries) br.Close();
			return result;
		}

		private static void LoadIDShape(XmlNode shapeelement, List<BinaryReader> binaries, Matrix parent, Action<SimpleMesh> meshHandler, List<ElementMesh> result, ref int shapeID)
		{
			var transformation = shapeelement.SelectSingleNode("Transformation");
			if (transformation != null)
			{
				Vector3 Scale = new Vector3(1.0f, 1.0f, 1.0f);
				Vector3 Translate = new Vector3(0.0f, 0.0f, 0.0f);
				Quat Rotate = new Quat();
				if (transformation.Attributes["translation"] != null)
				{
					Translate = SceneGraphLoaderUtil.ParseVector3(transformation.Attributes["translation"].Value);
				}
				if (transformation.Attributes["rotation"] != null)
				{
					Rotate = SceneGraphLoaderUtil.ParseQuat(transformation.Attributes["rotation"].Value);
				}
				if (transformation.Attributes["scale"] != null)
				{
					Scale = SceneGraphLoaderUtil.ParseVector3(transformation.Attributes["scale"].Value);
				}

				// The local transform is applied before the parent transform.
				parent = Transform.GetMatrix(Scale, Rotate, Translate) * parent;
			}
			
            var geo_node = shapeelement.SelectSingleNode("Geometry");
            if (geo_node != null)
            {
                var trisdataset = DataSet.Get(geo_node, "TriangleIndices");
                var coorddataset = DataSet.Get(geo_node, "Coordinates");

                var ourPolygonNode = DataSet.Get(geo_node, "PolygonIds");
                var ourVertexNode = DataSet.Get(geo_node, "VertexIds");

                if (trisdataset != null && coorddataset != null)
                {
                    if (ourPolygonNode != null || ourVertexNode != null || meshHandler!=null)
                    {
                        int[] trisdata = trisdataset.ReadIndices(binaries);
                        var coorddata = coorddataset.ReadVector3(binaries);
                        // Quantized coordinates come back in [-1,1] and are rescaled by the stored
                        // sphere. For version 2 files, the normalization is rebuilt from the
                        // bounding box instead.
                        if (coorddataset.IsNormalized() && geo_node.Attributes["boundingcenter"] != null)
                        {
                            var boundingSphere = new BoundingSphere(
                                ToolsIO.GetVector3(geo_node, "boundingcenter"),
                                ToolsIO.GetFloatValue(geo_node, "boundingradius"));
                            if (ToolsIO.GetIntValue(shapeelement.OwnerDocument.SelectSingleNode("Scene"), "version") == 2)
                                boundingSphere = ExtractNormalization(geo_node, RenderNode.CoordinateNormalization.BOUNDINGBOXMAXDIM).Value;
                            for (int i = 0; i < coorddata.Length; ++i)
                            {
                                coorddata[i] = Vector3.TransformCoordinate(coorddata[i] * boundingSphere.Radius + boundingSphere.Center, parent);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < coorddata.Length; ++i)
                            {
                                coorddata[i] = Vector3.TransformCoordinate(coorddata[i], parent);
                            }
                        }
                        if (meshHandler != null) { var mesh = new SimpleMesh(); mesh.ID = shapeID; mesh.Vertices = coorddata; mesh.Indices = trisdata; meshHandler(mesh); }

                        if (ourVertexNode != null)
                        {
                            int[] vertexdata = ourVertexNode.ReadIndices(binaries);
                            // One map serves all sets because each vertex carries a single ID and
                            // so belongs to exactly one set.
                            var oldToNewVRef = new Dictionary<int, int>();
                            for (int i = 0; i < trisdata.Length; ++i)
                            {
                                int ourv = trisdata[i];
                                // Only the low 24 bits of an ID select the element set. A result
                                // entry is created for every set index up to the largest seen.
                                int allocateset = (vertexdata[ourv] & (0x00FFFFFF));
                                while (allocateset >= (result.Count))
                                    result.Add(new ElementMesh());
                                var the_set = result[allocateset];
                                if (!oldToNewVRef.ContainsKey(ourv))
                                {
                                    int oldCount = the_set.Vertices.Count;
                                    the_set.Vertices.Add(coorddata[ourv]);
                                    oldToNewVRef.Add(ourv, oldCount);
                                }
                                the_set.Indicies.Add(oldToNewVRef[ourv]);
                            }
                        }
                        else if (ourPolygonNode != null) {
                            int[] polydata = ourPolygonNode.ReadIndices(binaries);
                            // Maps are kept per set, since a vertex used by faces with different
                            // polygon IDs has to be copied into each of those sets.
                            var oldToNewVRef = new List<Dictionary<int, int>>();
                            for (int i = 0; i < trisdata.Length; ++i)
                            {
                                int ourp = i / 3;
                                int ourv = trisdata[i];
                                int allocateset = (polydata[ourp] & (0x00FFFFFF));
                                while (allocateset >= (result.Count))
                                    result.Add(new ElementMesh());
                                while (allocateset >= (oldToNewVRef.Count))
                                    oldToNewVRef.Add(new Dictionary<int, int>());
                                var the_set = result[allocateset];
                                var oldToNew = oldToNewVRef[allocateset];
                                if (!oldToNew.ContainsKey(ourv))
                                {
                                    int oldCount = the_set.Vertices.Count;
                                    the_set.Vertices.Add(coorddata[ourv]);
                                    oldToNew.Add(ourv, oldCount);
                                }
                                the_set.Indicies.Add(oldToNew[ourv]);
                            }
                        }
                    }
                }
                // IDs count only shapes that have a Geometry element, in document order, depth
                // first.
                shapeID++;
            }
			foreach (XmlNode childnode in shapeelement.SelectNodes("Children/Shape")) { LoadIDShape(childnode, binaries, parent, meshHandler, result, ref shapeID); }

		}
	}
}
