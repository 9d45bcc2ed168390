// Stand-in for the Navisworks document: models, the model item tree, units and grid systems; a test builds it through Add* calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Miles, Micrometers, Mils, Microinches }

    public class Document
    {
        public string CurrentFileName { get; set; } = "";
        public Units Units { get; set; } = Units.Meters;
        public DocumentModels Models { get; } = new DocumentModels();
        public DocumentGrids Grids { get; } = new DocumentGrids();

        public Model AddModel(string fileName, string sourceFileName = null)
        {
            var model = new Model(this, Models.Count, fileName, sourceFileName ?? fileName);
            Models.Add(model);
            return model;
        }
    }

    public class Model
    {
        internal Model(Document document, int index, string fileName, string sourceFileName)
        {
            Document = document;
            Index = index;
            FileName = fileName;
            SourceFileName = sourceFileName;
            RootItem = new ModelItem(System.IO.Path.GetFileName(fileName), "File") { Model = this };
        }

        internal Document Document { get; }
        internal int Index { get; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string FileName { get; }
        public string SourceFileName { get; }
        public ModelItem RootItem { get; }
    }

    public class ModelItem
    {
        readonly List<ModelItem> children = new List<ModelItem>();
        readonly List<PropertyCategory> categories = new List<PropertyCategory>();
        int? instanceHashCode;

        public ModelItem(string displayName, string classDisplayName)
        {
            DisplayName = displayName;
            ClassDisplayName = classDisplayName;
        }

        internal Model Model { get; set; }
        public ModelItem Parent { get; private set; }
        public string DisplayName { get; }
        public string ClassDisplayName { get; }
        public Guid InstanceGuid { get; set; }
        public bool IsHidden { get; set; }
        public ModelGeometry Geometry { get; set; }
        public bool HasGeometry => Geometry != null;
        public bool HasModel => Model != null && Model.RootItem == this;
        public IEnumerable<ModelItem> Children => children;

        /// <summary>Shared by items that are instances of the same geometry; unique unless set.</summary>
        public int InstanceHashCode
        {
            get => instanceHashCode ?? RuntimeHelpers.GetHashCode(this);
            set => instanceHashCode = value;
        }

        public IEnumerable<ModelItem> Ancestors
        {
            get
            {
                for (var p = Parent; p != null; p = p.Parent)
                    yield return p;
            }
        }

        /// <summary>The "Item" category the host derives from the item, then the categories added to it.</summary>
        public IEnumerable<PropertyCategory> PropertyCategories
        {
            get
            {
                var item = new PropertyCategory(PropertyCategoryNames.Item, "Item");
                item.Add("LcOaSceneBaseUserName", "Name", VariantData.FromDisplayString(DisplayName));
                item.Add(DataPropertyNames.ItemType, "Type", VariantData.FromDisplayString(ClassDisplayName));
                item.Add(DataPropertyNames.ItemHidden, "Hidden", VariantData.FromBoolean(IsHidden));
                if (InstanceGuid != Guid.Empty)
                    item.Add(DataPropertyNames.ItemGuid, "GUID", VariantData.FromDisplayString(InstanceGuid.ToString()));
                yield return item;
                if (Geometry != null)
                {
                    var geometry = new PropertyCategory(PropertyCategoryNames.Geometry, "Geometry");
                    geometry.Add("LcOpGeometryPropertyHasTriangles", "Triangles", VariantData.FromBoolean(Geometry.Triangles.Count > 0));
                    geometry.Add("LcOpGeometryPropertyHasPoints", "Points", VariantData.FromBoolean(Geometry.Points.Count > 0));
                    yield return geometry;
                }
                foreach (var c in categories)
                    yield return c;
            }
        }

        public ModelItem AddChild(string displayName, string classDisplayName)
        {
            var child = new ModelItem(displayName, classDisplayName) { Parent = this, Model = Model };
            children.Add(child);
            return child;
        }

        public PropertyCategory AddCategory(string name, string displayName)
        {
            var category = new PropertyCategory(name, displayName);
            categories.Add(category);
            return category;
        }

        public BoundingBox3D BoundingBox()
        {
            var points = this.DescendantsAndSelf().Where(i => i.Geometry != null).SelectMany(i => i.Geometry.WorldPositions()).ToList();
            if (points.Count == 0)
                return new BoundingBox3D(new Point3D(0, 0, 0), new Point3D(0, 0, 0));
            return new BoundingBox3D(new Point3D(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new Point3D(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        internal IEnumerable<ModelItem> DescendantsAndSelf()
        {
            yield return this;
            foreach (var c in children)
                foreach (var d in c.DescendantsAndSelf())
                    yield return d;
        }

        /// <summary>1-based position of the item: the model's index, then the child index at each level.</summary>
        internal List<int> PathIndices()
        {
            if (Parent == null)
                return new List<int> { (Model?.Index ?? 0) + 1 };
            var path = Parent.PathIndices();
            path.Add(Parent.children.IndexOf(this) + 1);
            return path;
        }
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        readonly List<ModelItem> items = new List<ModelItem>();

        public int Count => items.Count;
        public ModelItem this[int index] => items[index];
        public void Add(ModelItem item) => items.Add(item);
        public void Remove(ModelItem item) => items.Remove(item);
        public void CopyFrom(IEnumerable<ModelItem> source)
        {
            items.Clear();
            items.AddRange(source);
        }
        public IEnumerator<ModelItem> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class GridSystem
    {
        public GridSystem(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
        public List<GridLevel> Levels { get; } = new List<GridLevel>();
    }

    public class GridLevel
    {
        public GridLevel(string displayName, double elevation)
        {
            DisplayName = displayName;
            Elevation = elevation;
        }

        public string DisplayName { get; }
        public double Elevation { get; }
    }

    public class GridSystemCollection : List<GridSystem> { }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentModels : List<Model> { }

    public class DocumentGrids
    {
        public GridSystemCollection Systems { get; } = new GridSystemCollection();
    }
}

namespace Autodesk.Navisworks.Api.Data
{
    // The plug-in imports this namespace and calls nothing in it; a namespace reaches other assemblies only with a type in it.
    internal static class NamespaceHolder
    {
    }
}
