/*
 * Loads the compact, render-only form of a DC3 archive into a RenderNode tree of GPU meshes.
 * LoadCompact reads structure.xml and the decoded binary streams, then walks each top-level Shape.
 * LoadShapeCompact handles the single-material layout and LoadShapeCompactVersion2 the
 * multi-material one. Both recurse through Children/Shape and pass the same binaries list and
 * id_offset down the tree. Each DataSet read seeks its stream to an absolute offset, so shapes can
 * be read in any order. Split cuts a version 2 mesh into one GPU mesh per material, keyed by the
 * material bits in each vertex id.
 */
using System;
using System.IO;
using System.Xml;
using SlimDX;
using System.Collections.Generic;
using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.Render;
using System.Linq;
using VConfig.Graphics3D.Scene;
using System.Globalization;
using VConfigData.Graphics3D;
using VConfigData.DXUtils;

namespace VConfigData.FileFormats
{
    partial class DC3File
    {
        /// <summary>
        /// Bit flags for the non-compact loader; values combine, so test them with a mask rather
        /// than with equality.
        /// </summary>
        [Flags]
		public enum LoadFlags
		{
			/// <summary>
			/// NONE is 0 and every other value is a single bit, e.g. LOADIDSASNORMALS |
			/// POSITIONSONLY is 9.
			/// </summary>
			NONE, LOADIDSASNORMALS = 1, LOADIDSASTEXCOORDS = 2, LOADCOMPACTGPU = 4, POSITIONSONLY = 8
		};
		/// <summary>
		/// Loads a DC3 file in a compact way (non-editable)
		/// </summary>
		/// <param name="filename">Filename to load</param>
		/// <param name="rootnode">Rendernode created from compact dataset</param>
		/// <param name="loadtextures">Whether or not to load textures</param>
		/// <returns>Whether or not the load succedded</returns>
		public static bool LoadCompact(string filename, out RenderNode rootnode, bool loadtextures = false)
		{
			// A missing file is the only case reported through the return value; an unreadable
			// archive or a non-compact scene throws instead.
			if (!File.Exists(filename))
			{
				rootnode = null;
				return false;
			}
			// structure.xml describes the shape tree and where each array lives in the data
			// streams.
			var structurefile = Zip.ReadFile(filename, "structure.xml");
			if(structurefile == null)
				throw new Exception("Could not read structure.xml from " + filename);
				
			var structure = new XmlDocument();
			structure.Load(structurefile);
			structurefile.Close();

			// Only archives written with compact="True" (16-bit packed coordinates) are accepted
			// here; other archives have to go through Load.
			if (!ToolsIO.GetBoolValue(structure.SelectSingleNode("Scene"), "compact"))
				throw new Exception("Not compact format");

			// ReadBinaries undoes the delta and interleave encodings, so the DataSet readers see
			// plain little-endian arrays.
			var binaries = ReadBinaries(filename, structure);
			rootnode = new RenderNode();
			// Only direct Scene/Shape children are visited here; deeper shapes are reached by
			// recursion inside LoadShapeCompact.
			foreach (XmlNode node in structure.SelectNodes("Scene/Shape"))
			{
				var v = LoadShapeCompact(node, binaries, loadtextures);
				if (v != null)
				{
					rootnode.Children.Add(v);
				}
			}
			// Streams are released only after the whole tree is built, because every shape reads
			// from the same readers; by then their contents have been read into arrays.
			foreach (var bin in binaries) bin.Dispose(); //Release binary streams
			return true;
		}
		/// <summary>
		/// Splits a vertex set by their vertex attributes, which, importantly, are their face ID's
		/// in the compact rendering format.
		/// </summary>
		/// <param name="vertexAttributes">FaceIDs</param>
		/// <param name="polygons">Polygons</param>
		/// <param name="coordinates">Packed coordinates</param>
		/// <returns>One multimesh per face id</returns>
		private static List<KeyValuePair<int, GPUMesh>> Split(int[] vertexAttributes, ushort[] polygons, short[] coordinates, bool includeNormals, int id_offset = 0)
		{
			// Each entry pairs a material index (the vertex id shifted right by
			// SceneGraphConverter.PlaceToStoreMaterialsInFaceID) with a mesh that holds only that
			// material's vertices and triangles.
			var result = new List<KeyValuePair<int, GPUMesh>>();

			//Vertex-space operation- Group together each element with like facet indices
			var pp_v_grouping = Enumerable.Range(0, vertexAttributes.Length).GroupBy(vi => ((uint)vertexAttributes[vi])>>SceneGraphConverter.PlaceToStoreMaterialsInFaceID);

			//Polygon-space operation- Groups together triangles of the same materials as the above step
			var pp_p_grouping = Enumerable.Range(0, polygons.Length / 3).GroupBy(pi => ((uint)vertexAttributes[polygons[3 * pi]]) >> SceneGraphConverter.PlaceToStoreMaterialsInFaceID);

			// GroupBy keeps first-seen order and lists the vertex indices of each group in
			// ascending order, so local vertex numbers follow the source order. Example: material
			// keys [0,1,0,1] for vertices 0..3 give group 0 = {0,2} and group 1 = {1,3}.
			foreach (var vertexIndicesGroup in pp_v_grouping)
			{
				GPUMesh pandm = new GPUMesh();
				// FACEID keeps the full id, including the material bits, shifted by id_offset.
				pandm.AddVertexBuffer(vertexIndicesGroup.Select(vi => vertexAttributes[vi] + id_offset).ToArray(), "FACEID", SlimDX.DXGI.Format.R32_UInt);

				// Maps a source vertex index to its position in this group; with group {0,2},
				// vertex 2 becomes local vertex 1.
				var oidvert = vertexIndicesGroup.Select((value, index) => new { value, index }).ToDictionary(pair => pair.value, pair => pair.index);
				// A triangle belongs to the material of its first vertex, so every corner of it
				// must lie in the same vertex group, or the oidvert lookup below throws
				// KeyNotFoundException.
				var ourPolys = pp_p_grouping.Where(group => group.Key == vertexIndicesGroup.Key).FirstOrDefault();
				// The mesh built so far is dropped, so such a material adds no entry to the
				// result.
				if (ourPolys == null) continue; //vertices of this material carry no triangle

				// Indices are 16-bit, so one group can address at most 65536 vertices; the writer
				// already refuses meshes with more than ushort.MaxValue positions.
				ushort[] t_indexBuffer = new ushort[3 * ourPolys.Count()];
				int t_indexPos = 0;
				foreach (int i in ourPolys)
				{
					// Example: with group {0,2,4}, triangle (4,0,2) becomes local indices (2,0,1).
					for (int j = 0; j < 3; j++) t_indexBuffer[t_indexPos++] = (ushort)oidvert[polygons[3 * i + j]];
				}
				pandm.SetIndexBuffer(t_indexBuffer);

				//VertexFormatSizes
				var packedsize = (includeNormals ? 4 : 3);
				// The source stride is packedsize shorts per vertex: x, y, z and, when normals are
				// included, one packed normal.
				short[] t_posNormalBuffer = new short[packedsize * vertexIndicesGroup.Count()];
				int t_posNormalPos = 0;
				foreach (int idxv in vertexIndicesGroup)
				{
					// Copies each vertex record in group order, so record i lines up with FACEID
					// entry i and with the remapped indices.
					for (int j = 0; j < packedsize; j++) t_posNormalBuffer[t_posNormalPos++] = coordinates[packedsize * idxv + j];
				}
				// Positions stay as signed 16-bit values relative to the normalization center and
				// radius the writer used.
				pandm.AddVertexBuffer(t_posNormalBuffer, "PACKEDPOSITIONNORMAL", SlimDX.DXGI.Format.R16G16B16A16_SInt);

				// The uint key is cast back to int and later used as the index of the shape's
				// Material element.
				result.Add(new KeyValuePair<int, GPUMesh>((int)vertexIndicesGroup.Key, pandm));
			}
			return result;
		}

		/// <summary>
		/// Builds a node for a version 2 shape; the node itself carries the transform, bounds and
		/// submesh ranges, and each material's geometry from Split becomes a separate child node.
		/// </summary>
		private static RenderNode LoadShapeCompactVersion2(XmlNode shapeelement, List<BinaryReader> binaries, int id_offset=0)
		{
			var renderNode = new RenderNode();
			renderNode.Transform = ReadTransformation(shapeelement);
			XmlNode geonode = shapeelement.SelectSingleNode("Geometry");
			if (geonode != null)
			{
				// Area attributes are optional and parsed with the invariant culture; absent ones
				// stay 0.
				renderNode.TriangleArea = geonode.Attributes["trianglearea"] != null ? float.Parse(geonode.Attributes["trianglearea"].Value, CultureInfo.InvariantCulture) : 0.0f;
				renderNode.LargestTriangleArea = geonode.Attributes["largesttriangle"] != null ? float.Parse(geonode.Attributes["largesttriangle"].Value, CultureInfo.InvariantCulture) : 0.0f;
				foreach (XmlNode submeshNode in geonode.SelectNodes("SubMesh"))
				{
					int idxLow = ToolsIO.GetIntValue(submeshNode, "idxlow");
					int idxHigh = ToolsIO.GetIntValue(submeshNode, "idxhigh");
					var localBoundingBox = new AABBox(ToolsIO.GetVector3(submeshNode, "bbmin"), ToolsIO.GetVector3(submeshNode, "bbmax"));
					// SubMeshes stays null when there is no SubMesh element; the writer emits them
					// only when there are two or more.
					if (renderNode.SubMeshes == null) renderNode.SubMeshes = new List<RenderNode.MeshSubSet>();
					renderNode.SubMeshes.Add(new RenderNode.MeshSubSet() { IdxLow = idxLow, IdxHigh = idxHigh, LocalBoundingBox = localBoundingBox });
				}

				// One sphere and one box describe the whole shape and are attached to every child
				// mesh made below.
				BoundingSphere? boundingSphere = null;
				if (geonode.Attributes["boundingcenter"] != null)
				{
					boundingSphere = new BoundingSphere(
						ToolsIO.GetVector3(geonode, "boundingcenter"),
						ToolsIO.GetFloatValue(geonode, "boundingradius"));
				}

				AABBox meshLocalBoundingBox = null;
				if (geonode.Attributes["bbmin"] != null)
				{
					meshLocalBoundingBox = new AABBox(
						ToolsIO.GetVector3(geonode, "bbmin"),
						ToolsIO.GetVector3(geonode, "bbmax"));
				}
				DataSet trisSet;
				DataSet coordsSet;
				DataSet vertexidsSet;
				var materialNodes = shapeelement.SelectNodes("Material");
				// Geometry is built only when triangles, coordinates and vertex ids are all
				// present; otherwise the node gets no mesh children but still reads ContainedIds
				// and recurses.
				if(((trisSet = DataSet.Get(geonode, "TriangleIndices")) != null) &&
					((coordsSet = DataSet.Get(geonode, "Coordinates")) != null) &&
					((vertexidsSet = DataSet.Get(geonode, "VertexIds")) != null))
				{
					var allIndex = vertexidsSet.ReadIndices(binaries);
					// Triangle indices must be stored as 1u16, or ReadUShortIndices throws.
					var allTriangles = trisSet.ReadUShortIndices(binaries);
					// Coordinates come back as raw shorts, four per vertex for 4in16 data.
					var coordinates = coordsSet.ReadShortIndices(binaries);

					// Tells Split whether each vertex record ends in a packed normal.
					bool hasnormals = ToolsIO.GetBoolValue(geonode.SelectSingleNode("Coordinates"), "includesnormals");
					var submeshes = Split(allIndex, allTriangles, coordinates, hasnormals, id_offset);

					foreach (var submesh in submeshes)
					{
						if (boundingSphere.HasValue) submesh.Value.BoundingSphere = boundingSphere.Value;
						var vimaterial = new VarInstanceMaterial();
						// BOUNDINGBOXMAXDIM matches how the version 2 writer quantized positions:
						// center at the middle of the box, radius half its largest extent.
						var renderNodelet = new RenderNode()
						{
							Mesh = submesh.Value
								, MeshLocalBoundingBox = meshLocalBoundingBox
								, Normalization = RenderNode.CoordinateNormalization.BOUNDINGBOXMAXDIM
						};
						
						// XmlNodeList.Item returns null for an index past the end; ReadMaterial
						// then leaves vimaterial unchanged, and the child gets the item_material
						// of a new VarInstanceMaterial.
						ReadMaterial(materialNodes.Item(submesh.Key), vimaterial, false,null);
						renderNodelet.Material = vimaterial.item_material;
						
						renderNode.Children.Add(renderNodelet);
					}
				}
				
				// ContainedIds lists the ids this shape encloses; it gets the same id_offset as
				// the vertex ids.
				var containedIdsSet = DataSet.Get(geonode, "ContainedIds");
				if (containedIdsSet != null)
				{
					renderNode.ContainedIDs = containedIdsSet.ReadIndices(binaries);
					if (id_offset != 0)
					{
						for (int i = 0; i < renderNode.ContainedIDs.Length; ++i) renderNode.ContainedIDs[i] += id_offset;
					}
				}
			}

			// Children get the same binaries and id_offset, so the offset applies uniformly across
			// the tree.
			foreach (XmlNode childNode in shapeelement.SelectNodes("Children/Shape"))
			{
				var v = LoadShapeCompactVersion2(childNode, binaries, id_offset);
				if (v != null) renderNode.Children.Add(v);
			}
			return renderNode;
		}
		/// <summary>
		/// Loads a shape from file in the compact format
		/// </summary>
		/// <param name="shapeelement">Element that the shape resides in</param>
		/// <param name="binaries">Array of binaries to read elements from</param>
		/// <param name="loadTexture">Whether or not to load the texture as well</param>
		/// <param name="id_offset">Offsets the IDs by an amount</param>
		/// <returns>A rendernode representing the tree</returns>
		private static RenderNode LoadShapeCompact(XmlNode shapeelement, List<BinaryReader> binaries, bool loadTexture, int id_offset = 0)
		{
			// Single-material layout: the shape's one Material and its one packed mesh sit on the
			// node itself.
			var renderNode = new RenderNode();
			var vimaterial = new VarInstanceMaterial();
			ReadMaterial(shapeelement.SelectSingleNode("Material"), vimaterial, false, null);
			renderNode.Material = vimaterial.item_material;
			renderNode.Transform = ReadTransformation(shapeelement);
			XmlNode geonode = shapeelement.SelectSingleNode("Geometry");
			if (geonode != null)
			{
				BoundingSphere? boundingSphere = null;
				if (geonode.Attributes["boundingcenter"] != null)
				{
					boundingSphere = new BoundingSphere(
						ToolsIO.GetVector3(geonode, "boundingcenter"),
						ToolsIO.GetFloatValue(geonode, "boundingradius"));
				}
				renderNode.TriangleArea = geonode.Attributes["trianglearea"] != null ? float.Parse(geonode.Attributes["trianglearea"].Value, CultureInfo.InvariantCulture) : 0.0f;
				renderNode.LargestTriangleArea = geonode.Attributes["largesttriangle"] != null ? float.Parse(geonode.Attributes["largesttriangle"].Value, CultureInfo.InvariantCulture) : 0.0f;
				AABBox meshLocalBoundingBox = null;
				if (geonode.Attributes["bbmin"] != null)
				{
					meshLocalBoundingBox = new AABBox(
						ToolsIO.GetVector3(geonode, "bbmin"),
						ToolsIO.GetVector3(geonode, "bbmax"));
				}
				foreach (XmlNode submeshNode in geonode.SelectNodes("SubMesh"))
				{
					int idxLow = ToolsIO.GetIntValue(submeshNode, "idxlow");
					int idxHigh = ToolsIO.GetIntValue(submeshNode, "idxhigh");
					var localBoundingBox = new AABBox(ToolsIO.GetVector3(submeshNode, "bbmin"), ToolsIO.GetVector3(submeshNode, "bbmax"));
					if (renderNode.SubMeshes == null) renderNode.SubMeshes = new List<RenderNode.MeshSubSet>();
					renderNode.SubMeshes.Add(new RenderNode.MeshSubSet() { IdxLow = idxLow, IdxHigh = idxHigh, LocalBoundingBox = localBoundingBox });
				}

				// A mesh is created even when Geometry holds no data sets, so a node with a
				// Geometry element always has a non-null Mesh.
				renderNode.Mesh = new GPUMesh();

				var trigeoSet = DataSet.Get(geonode, "TriangleIndices");
				if (trigeoSet != null)
				{
					// Triangle indices can be 16-bit or 32-bit. 1u16 gets a ushort buffer; any
					// other format goes through ReadIndices, which accepts 1i32, 1u32 and 1i16 and
					// throws on the rest.
					if (trigeoSet.format == "1u16") renderNode.Mesh.SetIndexBuffer(trigeoSet.ReadUShortIndices(binaries));
					else renderNode.Mesh.SetIndexBuffer(trigeoSet.ReadIndices(binaries));
				}
				var normcoordSet = DataSet.Get(geonode, "Coordinates");
				if (normcoordSet != null)
				{
					// Each vertex is four shorts (x, y, z, then a packed normal or 0) in the
					// R16G16B16A16_SInt layout; only the 1i16, 4i16 and 4in16 formats can be read
					// here.
					var data = normcoordSet.ReadShortIndices(binaries);
					renderNode.Mesh.AddVertexBuffer(data, "PACKEDPOSITIONNORMAL", SlimDX.DXGI.Format.R16G16B16A16_SInt);
					if (boundingSphere.HasValue) renderNode.Mesh.BoundingSphere = boundingSphere.Value;
					renderNode.MeshLocalBoundingBox = meshLocalBoundingBox;
					// BOUNDINGSPHERERADIUS matches the separate-materials writer, which quantized
					// positions against the bounding sphere's center and radius; the sphere and
					// the box are attached only when coordinates exist.
					renderNode.Normalization = RenderNode.CoordinateNormalization.BOUNDINGSPHERERADIUS;
				}
				var pidsSet = DataSet.Get(geonode, "VertexIds");
				if (pidsSet != null)
				{
					int[] data = pidsSet.ReadIndices(binaries);
					// Shifts the ids in place before upload; offset 1000 turns id 5 into 1005.
					if (id_offset != 0) { for (int i = 0; i < data.Length; ++i) { data[i] += id_offset; } }
					renderNode.Mesh.AddVertexBuffer(data, "FACEID", SlimDX.DXGI.Format.R32_UInt);
				}
				var containedIdsSet = DataSet.Get(geonode, "ContainedIds");
				if (containedIdsSet != null)
				{
					renderNode.ContainedIDs = containedIdsSet.ReadIndices(binaries);
					if (id_offset != 0)
					{
						for (int i = 0; i < renderNode.ContainedIDs.Length; ++i) renderNode.ContainedIDs[i] += id_offset;
					}
				}
			}
			
			// Children recurse with the same loadTexture and id_offset.
			foreach (XmlNode childNode in shapeelement.SelectNodes("Children/Shape")) { var v = LoadShapeCompact(childNode,binaries,loadTexture,id_offset); if (v != null) renderNode.Children.Add(v); }			
			return renderNode;
		}
    }
}
