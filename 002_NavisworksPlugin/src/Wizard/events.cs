/*
 * Declares a parameterless delegate and an item-property-change delegate, in two namespaces.
 */
namespace NavisworksPlugin.Wizard
{
    public delegate void VoidEventHandler();
}

namespace NavisworksPlugin.Components
{
	public delegate void ItemPropertyChangedEventHandler(object sender, ItemPropertyChangedEventArgs args);
}
