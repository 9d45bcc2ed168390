// Stand-in for System.Runtime.InteropServices.TypeIdentifierAttribute on the interop types compiled here: the host's own
// attribute would mark them as embedded copies that referencing assemblies may not see, so in their namespace it binds to this one.
using System;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Delegate)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}
