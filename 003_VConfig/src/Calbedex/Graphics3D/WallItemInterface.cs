/*
 * Defines the "Wall Item" interface for item classes. Attaching it creates a hole-asset string and
 * an alignment flag on the class and stores them as placeholders. While the interface stays
 * attached, it vetoes deleting those variables. Removal unsubscribes the veto before deleting
 * them, and loading subscribes it again.
 */
using System.Windows.Forms;
using VConfig.Data;
using System.Xml;

namespace Calbedex.Graphics3D
{
    public class WallItemInterface : OldItemInterface
    {
        #region VariableNames
        /// <summary>
        /// Name of this interface - for creation dialogs
        /// </summary>
        public static string InterfaceName
        {
            get
            {
                return "Wall Item";
            }
        }
        #endregion

        /// <summary>
        /// Creates an instance of WallItemInterface
        /// </summary>
        /// <param name="Name">Name of this instance</param>
        public WallItemInterface(string Name)
            : base (Name)
        {
        }

        public override void AddToClass(ItemClass item_class)
        {
            VarInstanceString hole_name = new VarInstanceString("wall_HoleAsset", "");
            hole_name.Description = "Asset used to generate whole in the wall";

            VarInstanceBoolean Alignment = new VarInstanceBoolean("wall_Alignment", true);
            Alignment.Description = "Allign this object to the wall it snaps to?";

            // The placeholders below hold these same objects, which is what cb_VariableRemoved
            // compares against.
            hole_name.ParentContainer = item_class;
            Alignment.ParentContainer = item_class;

            RegisterCallbacks(item_class);

            AddPlaceHolder(new InterfacePlaceHolder("HoleAsset", hole_name.GetType()));
            AddPlaceHolder(new InterfacePlaceHolder("Alignment", Alignment.GetType()));

            (PlaceHolders["HoleAsset"] as InterfacePlaceHolder).Value = hole_name;
            (PlaceHolders["Alignment"] as InterfacePlaceHolder).Value = Alignment;
        }

        protected void RegisterCallbacks(ItemClass item_class)
        {
            item_class.VariableRemoved += new VariableEventHandler(cb_VariableRemoved);
        }
        
        public void cb_VariableRemoved(IVarContainer sender, VariableEventArgs vea)
        {
            // Only variables that are the value of one of this interface's placeholders are
            // restored.
            foreach (InterfacePlaceHolder iph in PlaceHolders.Values)
            {
                if (vea.Var == iph.Value)
                {
                    MessageBox.Show("Variable belongs to an interface.\nPlease delete the " + InterfaceName + " interface to remove this variable.", "Error");
                    // Re-attaches the removed variable to the container that raised the event,
                    // which undoes the deletion.
                    vea.Var.ParentContainer = null;
                    vea.Var.ParentContainer = sender;
                    return;
                }
            }
        }

        public override void RemoveFromClass(ItemClass item_class)
        {
            // Unsubscribing first keeps cb_VariableRemoved from restoring the variables deleted
            // below. The new delegate matches the one added earlier, because delegates compare by
            // target and method.
            item_class.VariableRemoved -= new VariableEventHandler(cb_VariableRemoved);
            foreach (InterfacePlaceHolder iph in PlaceHolders.Values)
            {
                if (item_class.HasVariable(iph.Value))
                    item_class.RemoveVariable(iph.Value);
            }
        }

        public override void Save(XmlWriter writer)
        {
            base.Save(writer);
        }

        public override void Load(XmlNode node, ItemClass parent)
        {
            base.Load(node, parent);
            // Subscribes after loading so that the variables of a loaded interface are guarded
            // too.
            RegisterCallbacks(parent);
        }
    }
}
