using System.Collections.Generic;
using Calbedex.Shared.Geometry3D;
using LibTessDotNet;

namespace Calbedex.Shared.Geometry2D
{
	/// <summary>
	/// Meshes outlines with holes through LibTess. Indices refer to the points of all contours taken in order, as one list.
	/// </summary>
	public static class Mesher2DLibTess
	{
		/// <summary>Triangles (three indices each) covering the contours in the plane.</summary>
		public static int[] Triangulate(List<List<Double2>> contours, WindingRule windingRule)
		{
			var tess = new Tess();
			int index = 0;
			foreach (var contour in contours)
			{
				var cv = new ContourVertex[contour.Count];
				for (int i = 0; i < contour.Count; i++)
					cv[i] = new ContourVertex { X = contour[i].X, Y = contour[i].Y, Data = index++ };
				tess.AddContour(cv);
			}
			return Run(tess, windingRule, 3);
		}

		/// <summary>Polygons of up to polySize indices each, unused places -1, covering planar contours in space.</summary>
		public static int[] Tesselate(List<List<Double3>> contours, int polySize, WindingRule windingRule)
		{
			var tess = new Tess();
			int index = 0;
			foreach (var contour in contours)
			{
				var cv = new ContourVertex[contour.Count];
				for (int i = 0; i < contour.Count; i++)
					cv[i] = new ContourVertex { X = contour[i].X, Y = contour[i].Y, Z = contour[i].Z, Data = index++ };
				tess.AddContour(cv);
			}
			return Run(tess, windingRule, polySize);
		}

		static int[] Run(Tess tess, WindingRule windingRule, int polySize)
		{
			tess.Tessellate(windingRule, polySize);
			var result = new int[tess.Elements.Length];
			for (int i = 0; i < result.Length; i++)
				result[i] = tess.Elements[i] < 0 ? -1 : (int)tess.Vertices[tess.Elements[i]].Data;
			return result;
		}
	}
}
