/*
 * Copies the geometry of a snap item into a destination item and applies a transform matrix on the
 * way. Positions go through TransformCoordinate, and normals go through TransformNormal, which
 * ignores the matrix's translation. Radius and arc angle are copied unchanged. The caller's dest
 * is reused when it already has the source's concrete type. Otherwise a new item of that type is
 * built from ivisual and id, and the caller must use the returned reference.
 */
using SlimDX;

using VConfig.Data;
using VConfig.Graphics3D;

using Calbedex.Utility;

namespace Calbedex.Graphics3D
{
    public class SnapItemUtils
    {
        /// <summary>
        /// A reused dest keeps its own visual and ID, because ivisual and id are used only when a
        /// new item is built. When src is none of the four types, dest comes back untouched, and
        /// that includes null.
        /// </summary>
        public static ISnapItem CreateTransformedCopy(ISnapItem src, ISnapItem dest, IVisual ivisual, int id, Matrix transform)
        {
            if (src is PointSnapItem)
            {
                if (!(dest is PointSnapItem))
                    dest = new PointSnapItem(ivisual, id);
                (dest as PointSnapItem).point = Vector3.TransformCoordinate((src as PointSnapItem).point, transform);
            }
            if (src is LineSnapItem)
            {
                if (!(dest is LineSnapItem))
                    dest = new LineSnapItem(ivisual, id);
                (dest as LineSnapItem).start_point = Vector3.TransformCoordinate((src as LineSnapItem).start_point, transform);
                (dest as LineSnapItem).end_point = Vector3.TransformCoordinate((src as LineSnapItem).end_point, transform);
            }
            if (src is CircleSnapItem)
            {
                if (!(dest is CircleSnapItem))
                    dest = new CircleSnapItem(ivisual,id);
                (dest as CircleSnapItem).center_point = Vector3.TransformCoordinate((src as CircleSnapItem).center_point, transform);
                (dest as CircleSnapItem).normal = Vector3.TransformNormal((src as CircleSnapItem).normal, transform);
                (dest as CircleSnapItem).radius = (src as CircleSnapItem).radius;
            }
            if (src is ArcSnapItem)
            {
                if (!(dest is ArcSnapItem))
                    dest = new ArcSnapItem(ivisual, id);
                (dest as ArcSnapItem).center_point = Vector3.TransformCoordinate((src as ArcSnapItem).center_point, transform);
                (dest as ArcSnapItem).start_point = Vector3.TransformCoordinate((src as ArcSnapItem).start_point, transform);
                (dest as ArcSnapItem).normal = Vector3.TransformNormal((src as ArcSnapItem).normal, transform);
                (dest as ArcSnapItem).angle = (src as ArcSnapItem).angle;
            }
            return dest;
        }
    }
}
