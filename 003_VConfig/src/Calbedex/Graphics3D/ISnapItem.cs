/*
 * Snapping contracts. An ISnapItem creates an ISnapInstance from an origin and a direction. Each
 * instance reports its position and the closest position for a direction, links back to its
 * IVisual and snap item, saves and loads as XML, clones itself, and is linked through Connect to a
 * visual and a list of snap items.
 */
using SlimDX;
using VConfig.Data;
using System.Collections.Generic;
using System.Xml;

namespace Calbedex.Graphics3D
{
	public interface ISnapInstance
	{
		Vector3 GetPosition();
		Vector3 GetClosestPosition(Vector3 direction);
		IVisual GetIVisual();
		ISnapItem GetISnapItem();
		void Save(XmlWriter writer);
		void Load(XmlNode node);
		void Connect(IVisual iv, List<ISnapItem> snap_items);
		ISnapInstance Clone();
		bool IsValid();
	}

	public interface ISnapItem
	{
		ISnapInstance CreateInstance(Vector3 o, Vector3 dir);

		IVisual GetIVisual();
		int ID { get; }
		void Save(XmlWriter writer);
		void Load(XmlNode node);
	}
} // namespace Calbedex.Graphics3D
