/*
 * Reads the instance_type value from an XML node and creates an empty point, line, circle or arc
 * snap instance to match. The instance then loads its own fields and is added to a static list
 * before it is returned. An unknown or missing type returns null and adds nothing to the list.
 */
using System.Xml;
using System.Xml.Serialization;
using Calbedex.Utility;

using VConfig.Graphics3D;
using VConfig.Data;

namespace Calbedex.Graphics3D
{
	public class SnapInstanceLoader
    {
        private static System.Collections.ArrayList unconnected = new System.Collections.ArrayList();

		public static ISnapInstance Load(System.Xml.XmlNode node)
        {
			ISnapInstance si = null;
			string t = VConfig.Data.ToolsIO.GetStringValue(node, "instance_type");
			if (t == "Point")
            {
				si = new PointSnapInstance();
			}
			else
            if (t == "Line")
            {
				si = new LineSnapInstance();
			}
			else
            if (t == "Circle")
            {
				si = new CircleSnapInstance();
			}
			else
            if (t == "Arc")
            {
				si = new ArcSnapInstance();
			}

			if (si == null)
            {
				return null;
			}

			// After Load the instance holds only the visual name and ID it read. It has no snap
			// item, and IsValid stays false, until Connect finds its item.
			si.Load(node);
            unconnected.Add(si);
            return si;
        }
    }
}
