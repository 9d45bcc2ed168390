/*
 * Static queries over the class model in DB.model, answering which classes inherit from, contain
 * or are contained by a given class. Most queries come in two overloads. One works on loaded
 * ItemClass objects and follows their variables; the other works on ItemClassProxy entries and
 * follows parent and subpart names. Subpart discovery for ItemClass recurses through
 * FindItemClasses, and the superpart and dependency queries are built on it by scanning the
 * proxies from GetAllProxies. AllowAddToClass combines the inheritance and containment checks to
 * decide whether one class may be placed inside another.
 */
using System;
using System.Collections.Generic;
using SlimDX;

namespace VConfig.Data
{
    public class ToolsClasses
    {
        private static List<ClassInstance> class_instances = new List<ClassInstance>();

        /// <summary>
        /// Result of IsSubPart. Multiplicity counts single-object references and becomes -1 once
        /// any list reference is found; Role holds the referring variable names separated by
        /// newlines.
        /// </summary>
        public struct SubPartData
        {
            public bool IsSubPart;
            public int Multiplicity;
            public string Role;

        }

        public static ItemClass GetSuperClass(ItemClass item_class)
        {
            return item_class.Parent;
        }

        /// <summary>
        /// Resolves the parent by name through the model, so the result is whatever GetClassProxy
        /// returns for that name.
        /// </summary>
        public static ItemClassProxy GetSuperClass(ItemClassProxy icp)
        {
            return DB.model.GetClassProxy(icp.ParentName);
        }

        public static List<ItemClass> GetSubClasses(ItemClass item_class)
        {
            List<ItemClass> sub_classes = new List<ItemClass>();

            List<ItemClassProxy> proxies = DB.model.GetAllProxies();

            foreach (ItemClassProxy icp in proxies)
            {
                // The name test filters cheaply before the class is loaded, and the reference
                // check on Parent then confirms the match on the loaded object. Proxies whose
                // class cannot be loaded are skipped.
                if (icp.ParentName != item_class.Name)
                    continue;

                ItemClass ic = icp.GetClass();

                if (ic != null)
                {
                    if (ic.Parent == item_class)
                    {
                        if (!sub_classes.Contains(ic))
                            sub_classes.Add(ic);
                    }
                }
            }

            return sub_classes;
        }

        public static List<ItemClassProxy> GetSubClasses(ItemClassProxy icp)
        {
            List<ItemClassProxy> sub_classes = new List<ItemClassProxy>();

            List<ItemClassProxy> proxies = DB.model.GetAllProxies();

            foreach (ItemClassProxy subicp in proxies)
            {
                // Matches by parent name only, without loading any classes.
                if (subicp.ParentName == icp.Name && !sub_classes.Contains(subicp))
                    sub_classes.Add(subicp);
            }

            return sub_classes;
        }


        /// <summary>
        /// Finds every loaded class whose recursive subparts include item_class. Each proxy's class
        /// is scanned in full, so the cost grows with model size times nesting depth.
        /// </summary>
        public static List<ItemClass> GetSuperParts(ItemClass item_class)
        {
            List<ItemClass> sub_parts = new List<ItemClass>();

            List<ItemClassProxy> proxies = DB.model.GetAllProxies();

            foreach (ItemClassProxy proxy in proxies)
            {
                ItemClass sub_class = proxy.GetClass();

                if (sub_class == null)
                    continue;

                List<ItemClass> sub_sub_parts = GetSubParts(sub_class);

                foreach (ItemClass icl in sub_sub_parts)
                {
                    if (icl == item_class)
                    {
                        if (!sub_parts.Contains(sub_class))
                            sub_parts.Add(sub_class);
                    }
                }
            }

            return sub_parts;
        }

        public static List<ItemClassProxy> GetSuperParts(ItemClassProxy in_icp)
        {
            List<ItemClassProxy> sub_parts = new List<ItemClassProxy>();

            List<ItemClassProxy> proxies = DB.model.GetAllProxies();

            foreach (ItemClassProxy proxy in proxies)
            {
                
                // Uses only the direct subparts named by the proxy, unlike the ItemClass overload,
                // which recurses.
                List<ItemClassProxy> sub_sub_parts = GetSubParts( proxy );

                foreach (ItemClassProxy icl in sub_sub_parts)
                {
                    if (icl == in_icp)
                    {
                        if (!sub_parts.Contains(proxy))
                            sub_parts.Add(proxy);
                    }
                }
            }

            return sub_parts;
        }



        public static List<ItemClass> GetSubParts(ItemClass item_class)
        {
            List<ItemClass> classes = new List<ItemClass>();
            FindItemClasses(item_class, ref classes);
            return classes;
        }

        /// <summary>
        /// Maps each subpart name to its proxy in order. Repeated names give repeated entries,
        /// since no duplicate check is made.
        /// </summary>
        public static List<ItemClassProxy> GetSubParts(ItemClassProxy in_icp)
        {
            List<ItemClassProxy> classes = new List<ItemClassProxy>();

            foreach (string subpartname in in_icp.SubParts)
            {
                classes.Add(DB.model.GetClassProxy(subpartname));
            }
            
            return classes;
        }


        /// <summary>
        /// Subparts come first and the superclass is appended last. There is no duplicate check, so
        /// a superclass that is also a subpart appears twice.
        /// </summary>
        public static List<ItemClass> GetClassDependencies(ItemClass item_class)
        {
            List<ItemClass> classes = GetSubParts(item_class);
            ItemClass superclass = GetSuperClass(item_class);

            if (superclass != null)
                classes.Add(superclass);

            return classes;
        }

        public static List<ItemClassProxy> GetClassDependencies(ItemClassProxy class_proxy)
        {
            List<ItemClassProxy> classes = GetSubParts(class_proxy);
            ItemClassProxy superclass = GetSuperClass(class_proxy);

            if (superclass != null)
                classes.Add(superclass);

            return classes;
        }

        /// <summary>
        /// Walks every variable and recurses into it as a container, so classes referenced at any
        /// nesting depth are collected once each, in first-found order. The starting container
        /// itself is not added unless some variable refers to it.
        /// </summary>
        private static void FindItemClasses(IVarContainer var_container, ref List<ItemClass> classes)
        {
            foreach (VarInstance var_instance in var_container.Variables)
            {
                if (var_instance is ObjectList)
                {
                    var var_obj_list = var_instance as ObjectList;

                    if (!classes.Contains(var_obj_list.ClassType))
                        classes.Add(var_obj_list.ClassType);
                }
                else if (var_instance is ClassInstance)
                {
                    ClassInstance class_instance = var_instance as ClassInstance;

                    if (!classes.Contains(class_instance.item_class))
                        classes.Add(class_instance.item_class);
                }


                FindItemClasses(var_instance, ref classes);
            }
        }

        /// <summary>
        /// Collects elements from direct ElementInstance variables, and recursively from the class
        /// types of ClassInstance and ObjectList variables. It then removes duplicates while
        /// keeping first-seen order.
        /// </summary>
        public static List<ItemElement> GetSubElements(ItemClass item_class)
        {
            List<ItemElement> elements = new List<ItemElement>();

            List<VarInstance> vars = item_class.Variables;

            foreach (VarInstance vi in vars)
            {
                if (vi is ElementInstance)
                {
                    elements.Add((vi as ElementInstance).Item_Element);
                }
                else if (vi is ClassInstance)
                {
                    elements.AddRange(GetSubElements((vi as ClassInstance).item_class));
                }
                else if (vi is ObjectList)
                {
                    elements.AddRange(GetSubElements((vi as ObjectList).ClassType));
                }
            }

            List<ItemElement> new_elements = new List<ItemElement>();

            foreach (ItemElement new_e in elements)
            {
                if (!new_elements.Contains(new_e))
                    new_elements.Add(new_e);
            }

            return new_elements;
        }

        /// <summary>
        /// Tells whether class1 appears as a part of class2 by scanning only class2's direct
        /// variables.
        /// </summary>
        public static SubPartData IsSubPart(ItemClass class1, ItemClass class2)
        {
            SubPartData sp;
            sp.Role = "";
            sp.Multiplicity = 0;
            sp.IsSubPart = false;

            List<VarInstance> vars = class2.Variables;

            foreach (VarInstance vi in vars)
            {
                if (vi is ClassInstance && ((ClassInstance)vi).item_class == class1)
                {
                    sp.IsSubPart = true;
                    // This guard keeps Multiplicity at -1 once a list has been seen. Two single
                    // references give 2, but a single, then a list, then a single gives -1.
                    if (sp.Multiplicity >= 0)
                        sp.Multiplicity++;
                    // For variables "a" and "b", Role becomes "a" and "b" joined by a newline.
                    if (sp.Role == "")
                        sp.Role += vi.Name;
                    else
                        sp.Role += "\n" + vi.Name;
                }
                else if (vi is ObjectList && ((ObjectList)vi).ClassType == class1)
                {
                    sp.IsSubPart = true;
                    sp.Multiplicity = -1;
                    if (sp.Role == "")
                        sp.Role += vi.Name;
                    else
                        sp.Role += "\n" + vi.Name;
                }
            }

            return sp;
        }

        /// <summary>
        /// Walks the Parent chain upward, and a class counts as inheriting from itself. A null
        /// possible_parent never matches, because the null check on item_class comes first.
        /// </summary>
        public static bool InheritsFrom(ItemClass item_class, ItemClass possible_parent)
        {
            if (item_class == null)
                return false;
            if (item_class == possible_parent)
                return true;
            return InheritsFrom(item_class.Parent, possible_parent);
        }

        /// <summary>
        /// Refuses system classes, classes linked by inheritance in either direction (including the
        /// same class), and targets already among item_class's recursive subparts, since adding
        /// would make each contain the other.
        /// </summary>
        public static bool AllowAddToClass(ItemClass item_class, ItemClass to_item_class)
        {
            if (item_class.IsSystemClass)
                return false;

            if (InheritsFrom(item_class, to_item_class) || InheritsFrom(to_item_class, item_class))
                return false;

            List<ItemClass> sub_parts = GetSubParts(item_class);

            foreach (ItemClass subpart in sub_parts)
            {
                if (subpart == to_item_class)
                    return false;
            }

            return true;
        }
    }


}
