/*
 * Defines the built-in class for imported 3D models, identified by a fixed GUID. CreateBaseClass
 * declares the variables that ClassInstanceSceneGraph.LinkVariables looks up by name, so the names
 * must match exactly. It also adds a root tree node for the class. CreateInstance produces a
 * ClassInstanceSceneGraph tied to this class.
 */
using System;

using VConfig.Data;
using System.Windows.Forms;

namespace VConfigData.Importers
{
    public class ItemClassSceneGraphImport : VConfig.Data.ItemClass
    {
        public static Guid GetGuid()
        {
            return new Guid("0B681B80-AA85-11DD-A02A-D13D56D89593");
        }
        public static string GUIBaseName
        {
            get { return "SceneGraphImport"; }
        }

        public ItemClassSceneGraphImport(bool add_to_model)
            : base(add_to_model)
        {
        }

        internal static ItemClassSceneGraphImport CreateBaseClass(bool add_to_model)
        {
            ItemClassSceneGraphImport classObj = new ItemClassSceneGraphImport(add_to_model);
            classObj.Name = GUIBaseName;
            classObj.IsSystemClass = true;
            classObj.class_id = GetGuid();

            // Visible, Level, Locked and the Transform variable form the common transformed-item
            // set that the instance's base class links.
            classObj.AddVariable(new VarInstanceBoolean("Visible", true));
            classObj.AddVariable(new VarInstanceFloat("Level", 0));
            classObj.AddVariable(new VarInstanceBoolean("Locked", false));

            classObj.AddVariable(new Transform());

            var mat = new VarInstanceString("Material", "");
            classObj.AddVariable(mat);
            mat.PropertyGridCategory = "Misc";
            var mat_trans = new VarInstanceString("MaterialTransparent", "");
            classObj.AddVariable(mat_trans);
            mat_trans.PropertyGridCategory = "Misc";
            // Cull optimisation and the snap file are on by default, so a newly loaded model
            // builds flattened render lists and uses the file's snap points.
            var cull = new VarInstanceBoolean("CullOptimize", true);
            classObj.AddVariable(cull);
            cull.PropertyGridCategory = "Misc";
            var snap = new VarInstanceBoolean("UseSnapFile", true);
            classObj.AddVariable(snap);
            snap.PropertyGridCategory = "Misc";
            var polycount = new VarInstanceInt("PolyCount", 0);
            classObj.AddVariable(polycount);
            polycount.PropertyGridCategory = "Misc";
            // The poly count is filled in by Load3D and is shown read-only.
            polycount.UserInput = false;

            VConfig.Data.ToolsUI.AddClassRootNode(new TreeNode(GUIBaseName, 0, 0), classObj.HolderProxy);

            return classObj;
        }

        public override ClassInstance CreateInstance(bool IncludeVariables)
        {
            Importers.ClassInstanceSceneGraph NewInstance = new ClassInstanceSceneGraph(this);
            BaseInitNewInstance(NewInstance, IncludeVariables);
            return NewInstance;
        }
    }
}
