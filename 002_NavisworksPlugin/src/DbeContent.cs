using System.Globalization;
using System.Xml.Linq;
using Calbedex.Shared.Geometry3D;

namespace NavisworksPlugin
{
    /// <summary>A file of a dbe package, listed in its manifest.xml; the payload is uploaded apart from the zip.</summary>
    public abstract class DbeContentReference
    {
        protected DbeContentReference(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public bool IsPayload { get; set; }

        public abstract string xTypeName { get; }

        /// <summary>The manifest entry; project2Dbe is the offset from project to package coordinates.</summary>
        public virtual XElement CreateManifest(Double3 project2Dbe)
        {
            var e = new XElement(xTypeName);
            e.SetAttributeValue("path", FilePath.Replace('\\', '/'));
            if (IsPayload)
                e.SetAttributeValue("payload", "true");
            return e;
        }
    }

    public class DbeDependencyFile : DbeContentReference
    {
        public DbeDependencyFile(string filePath) : base(filePath)
        {
        }

        public override string xTypeName => "dependency";
    }

    public class DbeRoomFile : DbeContentReference
    {
        public int RoomCount { get; }

        public DbeRoomFile(string filePath, int roomCount) : base(filePath)
        {
            RoomCount = roomCount;
        }

        public override string xTypeName => "roomsreference";

        public override XElement CreateManifest(Double3 project2Dbe)
        {
            var e = base.CreateManifest(project2Dbe);
            e.SetAttributeValue("rooms", RoomCount);
            return e;
        }
    }

    /// <summary>The model geometry: element and face counts, its bounding volume (&lt;boundingbox .../&gt;) and its Box metadata.</summary>
    public class DbeDc3File : DbeContentReference
    {
        public int ElementCount { get; }
        public int FaceCount { get; }
        public double Rotation { get; }
        public string BoundingVolume { get; }
        public string BoxMetaDataPath { get; set; }

        public DbeDc3File(string filePath, int elementCount, int faceCount, double rotation, string boundingVolume) : base(filePath)
        {
            ElementCount = elementCount;
            FaceCount = faceCount;
            Rotation = rotation;
            BoundingVolume = boundingVolume;
        }

        public override string xTypeName => "dc3";

        public override XElement CreateManifest(Double3 project2Dbe)
        {
            var e = base.CreateManifest(project2Dbe);
            e.SetAttributeValue("elements", ElementCount);
            e.SetAttributeValue("faces", FaceCount);
            e.SetAttributeValue("rotation", Rotation.ToString("0.000000", CultureInfo.InvariantCulture));
            if (BoxMetaDataPath != null)
                e.SetAttributeValue("boxmetadata", BoxMetaDataPath);
            if (!string.IsNullOrEmpty(BoundingVolume))
                e.Add(XElement.Parse(BoundingVolume));
            return e;
        }
    }
}
