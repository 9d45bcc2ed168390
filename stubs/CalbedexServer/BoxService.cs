// Small working replacement of the vendor's services: BoxCADService.aspx (Box settings, upload data, file checks, error reports, comment projects).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CalbedexServer
{
    public partial class Server
    {
        XElement Box(string name, Args a)
        {
            var user = User(a);
            switch (name)
            {
                case "GetSettingsFromSiteRightID":
                    int right = a.Int("adminSiteRightID");
                    if (!Sites(user).Any(s => (int)s.Attribute("rightsId") == right))
                        throw new Fault(InvalidUserInput, "You have no rights on this site.");
                    var box = Data.Elements("Box").FirstOrDefault(b => (int)b.Attribute("rightsId") == right);
                    if (box == null)
                        return X("Value", null);
                    return Value(X("ProjectID", (int)box.Attribute("projectId")), X("HasBoxPage", (bool)box.Attribute("hasBoxPage")),
                        X("UploadAllHiddden", (bool)box.Attribute("uploadAllHidden")), X("BoxUploadRequired", (bool)box.Attribute("uploadRequired")),
                        new XElement("AllowedDrawingExtension", Split(box, "drawingExtensions").Select(e => Item(e))),
                        new XElement("AllowedModelExtension", Split(box, "modelExtensions").Select(e => Item(e))));
                case "BoxCADErrorReport":
                    var entry = a.Element("logEntry") ?? throw new Fault(InvalidInput, "Argument logEntry is missing.");
                    Data.Add(new XElement("ErrorReport", new XAttribute("user", Attr(user, "id")), entry.Elements()));
                    return null;
                case "GetBoxCommentInitialProjects":
                    if (a.Str("userGuid") != Attr(user, "guid"))
                        throw new Fault(InvalidUserInput, "The user does not match the sign-in.");
                    return ProjectSetting(Projects(user).FirstOrDefault(b => (bool)b.Attribute("hasBoxPage")));
            }
            var project = Projects(user).FirstOrDefault(b => (int)b.Attribute("projectId") == a.Int("projectID"))
                ?? throw new Fault(InvalidUserInput, "Unknown Box project " + a.Str("projectID") + ".");
            switch (name)
            {
                case "GetBoxCommentProject":
                    return ProjectSetting(project);
                case "GetUploadData2":
                    return Value(new XElement("Columns", project.Elements("Column").Select(c => Item(X("PropertyDefinitionMasterID", Id(c)), X("Name", Attr(c, "name")),
                            X("ValueType", Attr(c, "type")), X("ColumnWidth", (int)c.Attribute("width")), new XElement("Types", Split(c, "types").Select(t => Item(t)))))),
                        new XElement("Folders", project.Elements("Folder").Select(f => Item(X("ID", Id(f)), X("Name", Attr(f, "name")),
                            X("ParentID", (int?)f.Attribute("parentId")), X("HasWritePermission", (bool)f.Attribute("write"))))),
                        new XElement("Files", Files(user, project, a)), X("ShowStatusColumn", project.Elements("Status").Any()));
                case "GetFiles":
                    return Value(Files(user, project, a));
                case "ValidateFiles":
                    return Value(ValidateFiles(project, a.Items("files").ToList()).Distinct().Select(m => Item(m)));
                default:
                    throw new Fault(InvalidInput, "Unknown command " + name + ".");
            }
        }

        IEnumerable<XElement> Projects(XElement user) => Data.Elements("Box").Where(b => Sites(user).Any(s => Attr(s, "rightsId") == Attr(b, "rightsId")));

        XElement ProjectSetting(XElement project)
        {
            var site = Data.Elements("Site").FirstOrDefault(s => project != null && Attr(s, "rightsId") == Attr(project, "rightsId"));
            return Value(X("ProjectName", Attr(project, "projectName")), X("ProjectID", (int?)project?.Attribute("projectId")),
                X("SiteRightID", (int?)project?.Attribute("rightsId")), X("SiteID", (int?)site?.Attribute("id")));
        }

        static string FolderPath(XElement folder)
        {
            var parent = folder.Parent.Elements("Folder").FirstOrDefault(f => Attr(f, "id") == Attr(folder, "parentId"));
            return (parent == null ? "" : FolderPath(parent) + "/") + Attr(folder, "name");
        }

        /// <summary>The files to put into Box: the model file (when a model name is given) and one per drawing, in the first writable folder.</summary>
        IEnumerable<XElement> Files(XElement user, XElement project, Args a)
        {
            var folder = project.Elements("Folder").FirstOrDefault(f => (bool)f.Attribute("write"));
            var statuses = project.Elements("Status").ToList();
            XElement File(string fileName, string externalId, bool model, string type) => Item(X("Name", fileName), X("ExternalID", externalId), X("MasterID", null),
                X("FolderID", (int?)folder?.Attribute("id")), X("Version", null), X("ModelFile", model), X("AssetTypeName", type),
                new XElement("Properties", project.Elements("Column").Where(c => Split(c, "types").Contains(type)).Select(c => Item(X("PropertyDefinitionMasterID", Id(c)),
                    X("PropertyType", Attr(c, "type")), X("DummyString", ""), X("DummyDateTime", null), new XElement("DropdownValues", Split(c, "values").Select(v => Item(v))),
                    X("PropertyName", Attr(c, "name"))))),
                X("StatusCodeRequired", (bool?)project.Attribute("statusRequired") ?? false),
                new XElement("SelectableStatusKeyValues", statuses.Select(s => Item(X("Key", Id(s)), X("Value", Attr(s, "name"))))),
                X("SelectedStatusID", (int?)statuses.FirstOrDefault()?.Attribute("id")), X("Path", folder == null ? null : FolderPath(folder)));

            if (!string.IsNullOrEmpty(a.Str("modelName")))
            {
                var model = Sites(user).Elements("Building").Elements("Model").FirstOrDefault(m => Id(m) == a.OptInt("buildingModelID"));
                yield return File(a.Str("modelName") + Split(project, "modelExtensions").FirstOrDefault(), Attr(model, "externalId"), true, "Model");
            }
            foreach (var drawing in a.Items("drawingExtenalAndName"))
                yield return File(Text(drawing, "Value") + Split(project, "drawingExtensions").FirstOrDefault(), Text(drawing, "Key"), false, "Drawing");
        }

        /// <summary>The reasons files cannot go into Box: type not allowed, no or read-only folder, status missing, name twice in a folder.</summary>
        static IEnumerable<string> ValidateFiles(XElement project, List<XElement> files)
        {
            foreach (var f in files)
            {
                string name = Text(f, "Name") ?? "", extension = Path.GetExtension(name).ToLowerInvariant();
                if (!Split(project, Text(f, "ModelFile") == "true" ? "modelExtensions" : "drawingExtensions").Contains(extension))
                    yield return name + ": files of type \"" + extension + "\" are not allowed.";
                var folder = project.Elements("Folder").FirstOrDefault(x => Attr(x, "id") == Text(f, "FolderID"));
                if (folder == null)
                    yield return name + ": choose a folder.";
                else if (!(bool)folder.Attribute("write"))
                    yield return name + ": no write permission in folder " + Attr(folder, "name") + ".";
                if (Text(f, "StatusCodeRequired") == "true" && Text(f, "SelectedStatusID") == null)
                    yield return name + ": a status is required.";
                if (files.Count(g => Text(g, "Name") == name && Text(g, "FolderID") == Text(f, "FolderID")) > 1)
                    yield return name + ": the folder would get this file twice.";
            }
        }
    }
}
