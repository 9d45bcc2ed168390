// Stand-in for Autodesk.Navisworks.Api.ComApi (ComApiBridge) and the COM objects it hands out: an item's path, its fragments,
// their local-to-world matrix and their triangles and points passed to an InwSimplePrimitivesCB, as the host does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [ComImport, Guid("5C3A0F1E-9B2D-4C61-8E57-2A4F60D1B001")]
    public interface InwBase
    {
    }

    [ComImport, Guid("5C3A0F1E-9B2D-4C61-8E57-2A4F60D1B002")]
    public interface InwCollBase : InwBase
    {
    }

    [ComImport, Guid("5C3A0F1E-9B2D-4C61-8E57-2A4F60D1B003")]
    public interface InwOaFragment2 : InwBase
    {
    }
}

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static InwOaPath ToInwOaPath(ModelItem item) => new Path(item);

        /// <summary>A 1-based array, as COM safe arrays arrive in .NET.</summary>
        static Array OneBased<T>(IList<T> values)
        {
            var a = Array.CreateInstance(typeof(T), new[] { values.Count }, new[] { 1 });
            for (int i = 0; i < values.Count; i++)
                a.SetValue(values[i], i + 1);
            return a;
        }

        class Path : InwOaPath
        {
            readonly ModelItem item;
            object arrayData;

            public Path(ModelItem item)
            {
                this.item = item;
                arrayData = OneBased(item.PathIndices());
            }

            public object ArrayData { get => arrayData; set => arrayData = value; }

            public InwNodeFragsColl Fragments()
            {
                var list = new List<object>();
                if (item.Geometry != null && item.Geometry.FragmentCount > 0)
                    list.Add(new Fragment(item));
                return new Fragments(list);
            }
        }

        class Fragments : InwNodeFragsColl
        {
            readonly List<object> fragments;
            public Fragments(List<object> fragments) { this.fragments = fragments; }
            public IEnumerator GetEnumerator() => fragments.GetEnumerator();
        }

        class Fragment : InwOaFragment3
        {
            readonly ModelItem item;
            public Fragment(ModelItem item) { this.item = item; }

            public InwOaPath path => new Path(item);

            /// <summary>Triangles come with normals; points with colours when they have them.</summary>
            public nwEVertexProperty VertexProps =>
                (item.Geometry.Triangles.Count > 0 ? nwEVertexProperty.eNORMAL : 0) | (item.Geometry.Points.Exists(p => p.Color != null) ? nwEVertexProperty.eCOLOR : 0);

            public InwLTransform3f GetLocalToWorldMatrix() => new Transform(item.Geometry.ActiveTransform);

            public void GenerateSimplePrimitives(nwEVertexProperty bits, InwSimplePrimitivesCB cb)
            {
                var g = item.Geometry;
                foreach (var t in g.Triangles)
                    cb.Triangle(new Vertex(t[0]), new Vertex(t[1]), new Vertex(t[2]));
                foreach (var p in g.Points)
                    cb.Point(new Vertex(p));
            }
        }

        class Transform : InwLTransform3f
        {
            readonly Transform3D t;
            public Transform(Transform3D t) { this.t = t; }

            /// <summary>16 doubles, row by row, the translation in the fourth row.</summary>
            public object Matrix => OneBased(new[] {
                t.Linear.Get(0, 0), t.Linear.Get(0, 1), t.Linear.Get(0, 2), 0,
                t.Linear.Get(1, 0), t.Linear.Get(1, 1), t.Linear.Get(1, 2), 0,
                t.Linear.Get(2, 0), t.Linear.Get(2, 1), t.Linear.Get(2, 2), 0,
                t.Translation.X, t.Translation.Y, t.Translation.Z, 1 });
        }

        class Vertex : InwSimpleVertex
        {
            readonly ModelGeometry.Vertex v;
            public Vertex(ModelGeometry.Vertex v) { this.v = v; }

            public object coord => OneBased(new[] { (float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z });
            public object color => v.Color == null ? null : OneBased(new[] { (float)v.Color.R, (float)v.Color.G, (float)v.Color.B, 1f });
        }
    }
}
