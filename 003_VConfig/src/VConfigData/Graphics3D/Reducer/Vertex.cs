/*
 * A mesh corner holding its position, error measurement, boundary flag, and the pairs and
 * triangles that use it. AddTriangle ignores a triangle that is already listed, so a face whose
 * corners merge into this vertex appears only once.
 */
using System;
using System.Collections.Generic;
using Calbedex.Shared.Geometry3D;

namespace VConfigData.Graphics3D.Reducer {

    
    public class Vertex
    {
        public bool BoundaryEdges { get; set; }
        public Double3 Coordinate { get; set; }
        public ErrorMeasurement ErrorMeasurement { get; set; }
        private List<Pair> _pairs;
        private List<Triangle> _triangles;
           
        public List<Pair> Pairs { get { return _pairs;} }
        public List<Triangle> Triangles { get { return _triangles;} }

        public Vertex(Double3 coord)
        {
            Coordinate=coord;
            _pairs = new List<Pair>();
            _triangles = new List<Triangle>();
            BoundaryEdges = false;
        }

        public void AddTriangle(Triangle t)
        {
            // The Contains check is linear in the number of triangles at this vertex.
            if (!_triangles.Contains(t))
            {
                _triangles.Add(t);
            }
        }

        public void RemoveTriangle(Triangle t)
        {
            _triangles.Remove(t);
        }
    }
}
