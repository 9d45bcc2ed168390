/*
 * A mesh face: three vertex references plus a surface id, with each vertex's triangle list kept in
 * step. The constructor registers the face in all three corners, and Remove unregisters it. Each
 * SetVertexX moves the registration from the old corner to the new one. Pair.Contract depends on
 * this last step to shrink the removed vertex's list.
 */
using System;
using Calbedex.Shared.Geometry3D;

namespace VConfigData.Graphics3D.Reducer {
    public class Triangle
    {
        private Vertex a;
        private Vertex b;
        private Vertex c;

        private int surface;

        public Triangle(Vertex a, Vertex b, Vertex c, int surf=0)
        {
            if (a == null || b == null || c == null)
            {
                throw new NullReferenceException("Vertex is null");
            }
         
            this.a = a;
            this.b = b;
            this.c = c;

            a.AddTriangle(this);
            b.AddTriangle(this);
            c.AddTriangle(this);

            surface = surf;
        }


        public void Remove()
        {
            a.RemoveTriangle(this);
            b.RemoveTriangle(this);
            c.RemoveTriangle(this);
        }

        public Vertex GetVertexA()
        {
            return a;
        }

        public Vertex GetVertexB()
        {
            return b;
        }

        public Vertex GetVertexC()
        {
            return c;
        }

        public int GetSurface()
        {
            return surface;
        }

        public void SetVertexA(Vertex t)
        {
            a.RemoveTriangle(this);
            a = t;
            a.AddTriangle(this);
        }

        public void SetVertexB(Vertex t)
        {
            b.RemoveTriangle(this);
            b = t;
            b.AddTriangle(this);
        }

        public void SetVertexC(Vertex t)
        {
            c.RemoveTriangle(this);
            c = t;
            c.AddTriangle(this);
        }

        public bool IsDegenerated()
        {
            // Compares vertex objects, not coordinates, so two distinct vertices at the same spot
            // do not make a face degenerate.
            return (a == b || a == c || b == c);
        }

        /// <summary>
        /// Not normalised: its length is twice the area, and reversing the winding reverses its
        /// direction.
        /// </summary>
        public Double3 Normal()
        {
            Double3 p1 = b.Coordinate - a.Coordinate;
            Double3 p2 = c.Coordinate - a.Coordinate;
            return Double3.Cross(p1, p2);
        }

        public double Area()
        {
            return Normal().Length() * 0.5;
        }

        /// <summary>
        /// True when the edge runs from Vertex1 to Vertex2 along the face winding a→b→c→a. For face
        /// (a,b,c), the edge (c,a) matches and (b,a) does not.
        /// </summary>
        public bool SameDirection(Edge e)
        {
            if (e.Vertex1 == a)
            {
                return e.Vertex2 == b;
            }
            else if (e.Vertex1 == b)
            {
                return e.Vertex2 == c;
            }
            else
            {
                return e.Vertex1 == c && e.Vertex2 == a;
            }
        }
    }
}
