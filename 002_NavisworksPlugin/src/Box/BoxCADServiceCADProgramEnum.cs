/*
 * Identifies the CAD program that BoxCADServiceClient sends with every command.
 */
using Autodesk.Navisworks.Api.Interop.ComApi;
using Newtonsoft.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;

namespace NavisworksPlugin.Box
{
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public enum BoxCADServiceCADProgramEnum
    {
        Revit = 1,
        ArchiCAD = 2,
        Navisworks = 3
    }
}
