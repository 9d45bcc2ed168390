// Stand-in for Autodesk.Navisworks.Api.Plugins: the add-in base class the host calls and the attributes that register it.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class Plugin
    {
    }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }

    public enum AddInLocation { None, AddIn, Export, Help, CurrentSelectionContextMenu }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location)
        {
            Location = location;
        }

        public AddInLocation Location { get; }
    }
}
