/*
 * Defines the system item class for imported images and the instances made from it.
 * CreateBaseClass gives it a fixed name and class id, adds its variables with default values,
 * sorts them into property-grid categories and adds a root node for it to the class tree.
 * CreateInstance then produces ClassInstanceImage objects initialised from this class.
 */
using System;
using VConfig.Data;
using System.Windows.Forms;

namespace VConfigData.Importers
{
    public class ItemClassImageImport : VConfig.Data.ItemClass
    {

        public static Guid GetGuid()
        {
            // A constant GUID keeps the class id identical on every start; CreateBaseClass stores
            // it as class_id.
            return new Guid("0183468A-AA85-11DD-88B1-FE3C56D89593");
        }

        public static string GUIBaseName
        {
            get { return "ImageImport"; }
        }

        public ItemClassImageImport(bool add_to_model)
            : base(add_to_model)
        {

        }

        /// <summary>
        /// RendererImports.InitSystem calls this with true; add_to_model is passed on to the base
        /// constructor.
        /// </summary>
        internal static ItemClassImageImport CreateBaseClass(bool add_to_model)
        {
            ItemClassImageImport icimage = new ItemClassImageImport(add_to_model);
            icimage.Name = ItemClassImageImport.GUIBaseName;
            icimage.IsSystemClass = true;
            icimage.class_id = ItemClassImageImport.GetGuid();

            icimage.AddVariable(new VarInstanceBoolean("Visible", true));
            icimage.AddVariable(new VarInstanceFloat("Level", 0.0f));
            icimage.AddVariable(new VarInstanceBoolean("Locked", false));
            icimage.AddVariable(new Transform());

            VarInstanceFloat piwidth = new VarInstanceFloat("Width", 1.0f);
            icimage.AddVariable(piwidth);
            VarInstanceFloat piheight = new VarInstanceFloat("Height", 1.0f);
            icimage.AddVariable(piheight);
            VarInstanceInt piimagewidth = new VarInstanceInt("ImageWidth", 1);
            icimage.AddVariable(piimagewidth);
            VarInstanceInt piimageheight = new VarInstanceInt("ImageHeight", 1);
            icimage.AddVariable(piimageheight);
            VarInstanceBoolean piselectable = new VarInstanceBoolean("Selectable", true);
            icimage.AddVariable(piselectable);
            VarInstanceBoolean pilit = new VarInstanceBoolean("Lit", true);
            icimage.AddVariable(pilit);
            pilit.Value = true;
            VarInstanceBoolean pitransparent = new VarInstanceBoolean("Transparent", false);
            pitransparent.Value = false;
            icimage.AddVariable(pitransparent);

            // set up property grid categories
            const string sizecat = "Size";
            const string miscat = "Misc";
            // Width and Height go to "Size"; Lit, Transparent, Selectable, ImageWidth and
            // ImageHeight all end up in "Misc", since catm and cats both hold miscat.
            piwidth.PropertyGridCategory = piheight.PropertyGridCategory = sizecat;
            string catm;
            pilit.PropertyGridCategory = pitransparent.PropertyGridCategory = catm = miscat;
            string cats;
            piselectable.PropertyGridCategory = catm;
            piimagewidth.PropertyGridCategory = piimageheight.PropertyGridCategory = cats = catm;

            // The pixel dimensions are not open to user input, unlike Width and Height.
            piimageheight.UserInput = piimagewidth.UserInput = false;

            // add class name as system class
            ToolsUI.AddClassRootNode(new TreeNode(GUIBaseName, 0, 0), icimage.HolderProxy);

            return icimage;
        }

        public override ClassInstance CreateInstance(bool IncludeVariables)
        {
            ClassInstanceImage image = new ClassInstanceImage(this);
            // IncludeVariables is passed on so the base class decides whether the class variables
            // are copied into the new instance.
            BaseInitNewInstance(image, IncludeVariables);
            return image;
        }
    }

}
