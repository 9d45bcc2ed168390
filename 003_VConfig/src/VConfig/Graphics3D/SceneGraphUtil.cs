/*
 * Helpers that walk the scene graph of element instances. They average positions, stamp render_id
 * values on element lists and instance trees, flatten an instance tree, and write an element's
 * scale from its transform matrix. Marks are derived from the starting element's own id (+100 for
 * render nodes, +300 for element lists), so a later pass can tell its marks from an earlier
 * pass's.
 */
using System.Collections.Generic;
using System.Linq;
using Calbedex;
using VConfig.Data;
using SlimDX;
using Calbedex.Graphics3D;

namespace VConfig.Graphics3D
{
    public class SceneGraphUtil
    {
        /// <summary>
        /// Sums every position and multiplies by 1/count, e.g. (0,0,0) and (2,4,0) give (1,2,0). An
        /// empty list makes the factor 1f/0, infinity, so each component is 0 times infinity, NaN.
        /// </summary>
        public static Vector3 CalcCenter(List<IVisual> vis)
        {
            Vector3 center = new Vector3(0, 0, 0);
            int cnt = 0;
            foreach (var v1 in vis)
            {
                center += v1.GetPosition();
                cnt += 1;
            }
            center *= (1f / cnt);
            return center;
        }
        /// <summary>
        /// Returns a new list of the input elements in input order and stamps each with one shared
        /// render_id, the first element's id plus 300; e.g. a first id of 5 leaves every element at
        /// 305. Sub-instances are not visited. An empty input returns before element 0 is read.
        /// </summary>
        public static List<ElementInstance> GetElementInstances(List<ElementInstance> in_elements)
        {
            List<ElementInstance> elements = new List<ElementInstance>();

            if (in_elements.Count == 0)
            {
                return elements;
            }

            Calbedex.Collections.StackElementInstance stack = new Calbedex.Collections.StackElementInstance();
            foreach (var e in in_elements)
            {
                stack.Push(e);
            }

            elements.AddRange(in_elements);
            int render_id = in_elements[0].render_id + 300;  //the id has to be different from the id used by the first search.

            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e.render_id != render_id)
                {
                    e.render_id = render_id;
                }
            }


            return elements;
        }
        /// <summary>
        /// For an element instance find all sub instance render nodes that has geometry
        /// Sets render_id on the found nodes.
        /// </summary>
        public static List<InstanceNode> GetRenderNodes(ElementInstance element_instance)
        {
            // Adding 100 makes the mark differ from the element's current id, so the private
            // overload does not take its early return; e.g. id 7 marks the element and every
            // visited instance with 107.
            int render_id = element_instance.render_id + 100;
            return GetRenderNodes(element_instance, render_id);
        }

        /// <summary>
        /// For an element instance find all sub instance render nodes that has geometry
        /// Sets render_id on the found nodes.
        /// </summary>
        private static List<InstanceNode> GetRenderNodes(ElementInstance element_instance, int render_id)
        {
            // An element that already carries this exact mark yields an empty list.
            if (element_instance.render_id == render_id)
            {
                return new List<InstanceNode>();
            }

            element_instance.render_id = render_id;

            List<InstanceNode> instances = new List<InstanceNode>();
            // Depth-first walk from the root instance; the stack pops the last pushed child first,
            // so results are not in child order.
            Calbedex.Collections.StackInstanceBase stack = new Calbedex.Collections.StackInstanceBase();
            stack.Push(element_instance.scene_instance_root);
            while (stack.Count > 0)
            {
                InstanceBase b = stack.Pop();
                b.render_id = render_id;
                if (b is InstanceNode)
                {
                    InstanceNode n = (InstanceNode)b;
                    if (n.geometry != null)
                    {
                        instances.Add(n);
                    }
                    // Only InstanceNode children are expanded, and nodes without geometry are
                    // still descended into, so geometry below a grouping node is found.
                    foreach (var item in n.Children)
                    {
                        stack.Push(item);
                    }
                }
            }

            return instances;
        }

        /// <summary>
        /// Pre-order recursion: the given instance first, then each child's whole subtree in
        /// Children order. Null gives an empty list, and no render_id is touched.
        /// </summary>
        public static List<InstanceBase> GetInstanceBases(InstanceBase instance_base)
        {
            List<InstanceBase> instance_bases = new List<InstanceBase>();

            if (instance_base == null)
            {
                return instance_bases;
            }

            instance_bases.Add(instance_base);

            foreach (var item in instance_base.Children)
            {
                instance_bases.AddRange(GetInstanceBases(item));
            }

            return instance_bases;
        }


        public static void PrepareElementInstance(ElementInstance ei)
        {
            var m = ei.transform.GetMatrix() * Matrix.Identity;

            var scale = new Vector3();

            // Each axis scale is the length of that axis's matrix row, e.g. rows (2,0,0), (0,3,0),
            // (0,0,1) give (2,3,1); rotation does not change these lengths.
            scale.X = new Vector3(m.M11, m.M12, m.M13).Length();
            scale.Y = new Vector3(m.M21, m.M22, m.M23).Length();
            scale.Z = new Vector3(m.M31, m.M32, m.M33).Length();

            ei.transform.Scale.Vec = scale;

            if (ei.scene_instance_root != null)
            {
                PrepareElementInstance(ei.scene_instance_root, m);
            }
        }

        private static void PrepareElementInstance(InstanceBase rb, Matrix mat)
        {
            var el = rb.transform;

            // The child transform sits left of the accumulated parent matrix, so mat becomes this
            // instance's world matrix before it is passed to the children.
            mat = rb.transform * mat;

            var scale = new Vector3();
            scale.X = new Vector3(mat.M11, mat.M12, mat.M13).Length();
            scale.Y = new Vector3(mat.M21, mat.M22, mat.M23).Length();
            scale.Z = new Vector3(mat.M31, mat.M32, mat.M33).Length();

            // Only InstanceNode instances pass the matrix further down; other kinds end the
            // recursion.
            if (rb is InstanceNode)
            {
                InstanceNode node = (InstanceNode)rb;

                foreach (var item in node.Children)
                {
                    PrepareElementInstance(item, mat);
                }
            }
        }

        static System.Collections.ArrayList additional = new System.Collections.ArrayList();
    }
}
