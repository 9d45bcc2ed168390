/*
 * Holds the vertex and triangle lists of a mesh being reduced, an opaque properties object that it
 * only stores and returns, and a count of triangles removed as degenerate. Cleanup compacts both
 * lists after contractions and resets that count.
 */
using System.Collections.Generic;

namespace VConfigData.Graphics3D.Reducer {
    public class Model
    {
        private List<Vertex> vertices = new List<Vertex>();
        public List<Vertex> Vertices { get { return vertices; } }

        private List<Triangle> triangles = new List<Triangle>();
        public List<Triangle> Triangles { get { return triangles; } }

        // A reference to the displaydata for the model.
        private object fileFormatProperties;

        #region constructors

        public Model(){}

        #endregion


        // ----- methods -----

        public void AddVertex(Vertex v)
        {
            vertices.Add(v);
        }

        public void AddTriangle(Triangle t)
        {
            triangles.Add(t);
        }

        public void SetFileFormatProperties(object o)
        {
            fileFormatProperties = o;
        }

        public object GetFileFormatProperties()
        {
            return fileFormatProperties;
        }


        /// <summary>
        /// Removes unused vertices and triangles
        /// </summary>
        public void Cleanup()
        {
            // Fresh lists are built rather than removing items in place. The new lists keep only
            // vertices that still have at least one triangle and triangles whose three corners are
            // distinct vertex objects.
            List<Vertex> vertexpool = vertices;
            vertices = new List<Vertex>();
            foreach (Vertex v in vertexpool)
            {
                if (v.Triangles.Count > 0)
                {
                    vertices.Add(v);
                }
            }
            // Clearing the old list and cutting its capacity to 1 lets its large backing array be
            // reclaimed right away.
            vertexpool.Clear();
            vertexpool.Capacity = 1;

            List<Triangle> trianglepool = triangles;
            triangles = new List<Triangle>();
            foreach (Triangle t in trianglepool)
            {
                if (!t.IsDegenerated())
                {
                    triangles.Add(t);
                }
            }
            trianglepool.Clear();
            trianglepool.Capacity = 1;
            // The counter therefore covers only removals made since the last Cleanup.
            degeneratedTriangles = 0;
        }

        #region degenerated triangles

        private int degeneratedTriangles;

        public int GetDegeneratedTriangles()
        {
            return degeneratedTriangles;
        }

        public void AddDegeneratedTriangle()
        {
            // Called once for each degenerate triangle removed during contraction.
            ++degeneratedTriangles;
        }

        #endregion

    }
}
