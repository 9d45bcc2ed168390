// Small working replacement of the vendor's services: CAD.aspx (sites, buildings, models, levels, slots, uploads) and binaryupload.aspx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CalbedexServer
{
    public partial class Server
    {
        XElement Cad(string name, Args a)
        {
            if (name == "ValidateVersion")
            {
                if (!Version.TryParse(a.Str("clientversion") ?? "", out var version))
                    throw new Fault(InvalidInput, "Not a version: " + a.Str("clientversion"));
                return Value(version >= new Version(Attr(Data, "minPluginVersion")));
            }
            var user = User(a);
            switch (name)
            {
                case "ValidateUser":
                    return null;
                case "LogError":
                    Data.Add(new XElement("Log", new XAttribute("user", Attr(user, "id")), new XAttribute("time", DateTime.UtcNow), a.Str("msg")));
                    return null;
                case "GetUserSites":
                    return Value(Sites(user).Select(s => Item(X("ID", Id(s)), X("Name", Attr(s, "name")),
                        new XElement("Applications", Split(s, "applications").Select(x => Item(x))),
                        X("AdminSiteRightsID", (int)s.Attribute("rightsId")), X("ProxyUrl", Attr(s, "proxyUrl")))));
                case "GetExportSettings":
                    return ExportSettings(user, a);
                case "GetSiteBuildings":
                    return Value(Site(user, a.Int("siteId")).Elements("Building").Select(b =>
                        Item(X("BuildingID", Id(b)), X("BaseID", (int)b.Attribute("baseId")), X("Name", Attr(b, "name")), X("CachePath", null))));
                case "GetBuildingModels":
                    var building = Building(user, a.Int("buildingId"));
                    return Value(building.Elements("Model").Select(m => ModelView("Item", building, m)));
                case "GetSiteRestrictions":
                    return Restrictions(Building(user, a.Int("buildingId")), a.OptInt("buildingmodelid"));
                case "ValidateBuildingModelSelection":
                    return ValidateSelection(user, a);
                case "GetLevels":
                    building = Building(user, a.Int("buildingId"));
                    int modelId = a.OptInt("buildingModelId") ?? 0;
                    var mapped = modelId != 0 ? Model(building, modelId).Elements("Level") : building.Elements("Level");
                    return Value(new XElement("Levels", building.Elements("Level").Select(l => Item(X("Name", Attr(l, "name")), X("ExternalID", Attr(l, "externalId")), X("Elevation", (double?)l.Attribute("elevation"))))),
                        new XElement("ElevationMappings", mapped.Select(l => Item(X("Elevation", (double)l.Attribute("elevation")), X("ExternalID", Attr(l, "externalId"))))));
                case "CreateUploadSlots":
                    var site = Site(user, a.Int("siteID"));
                    int count = a.Int("slots");
                    if (count < 1 || count > 100)
                        throw new Fault(InvalidInput, "Between 1 and 100 upload slots can be made at once.");
                    var guids = Enumerable.Range(0, count).Select(i => Guid.NewGuid().ToString()).ToList();
                    Data.Add(guids.Select(g => Entry("Slot", "guid", g, "site", Id(site))));
                    return Value(guids.Select(g => Item(g)));
                case "Upload":
                    return Upload(user, a);
                case "CaptureGroupAdd":
                    site = Site(user, a.Int("siteId"));
                    if (string.IsNullOrWhiteSpace(a.Str("name")))
                        throw new Fault(InvalidUserInput, "The capture group needs a name.");
                    var group = Entry("CaptureGroup", "id", NextId("CaptureGroup"), "name", a.Str("name"));
                    site.Add(group);
                    return Value(X("ID", Id(group)), X("Name", Attr(group, "name")));
                case "CaptureGroupGetForSite":
                    return Value(Site(user, a.Int("siteId")).Elements("CaptureGroup").Select(g => Item(X("ID", Id(g)), X("Name", Attr(g, "name")))));
                case "CaptureElementUpload":
                    group = Sites(user).Elements("CaptureGroup").FirstOrDefault(g => Id(g) == a.Int("groupID"))
                        ?? throw new Fault(InvalidInput, "Unknown capture group " + a.Str("groupID") + ".");
                    var slot = CompleteSlot(a.Str("payloadGuid"));
                    group.Add(new XElement("CaptureElement", new XAttribute("payload", Attr(slot, "guid")), new XAttribute("file", Attr(slot, "file")),
                        new XAttribute("type", a.Str("fileType") ?? ""), new XAttribute("recorded", a.Str("recordingTime") ?? ""), a.Str("dataDescriptor")));
                    return null;
                default:
                    throw new Fault(InvalidInput, "Unknown command " + name + ".");
            }
        }

        XElement Site(XElement user, int id) => Sites(user).FirstOrDefault(s => Id(s) == id) ?? throw new Fault(InvalidInput, "Unknown site " + id + ".");
        XElement Building(XElement user, int id) => Sites(user).Elements("Building").FirstOrDefault(b => Id(b) == id) ?? throw new Fault(InvalidInput, "Unknown building " + id + ".");
        static XElement Model(XElement building, int id) => building.Elements("Model").FirstOrDefault(m => Id(m) == id) ?? throw new Fault(InvalidInput, "Unknown building model " + id + ".");
        static XElement MainFragment(XElement model) => model.Elements("Fragment").FirstOrDefault(f => (bool?)f.Attribute("main") == true);
        static int Polygons(IEnumerable<XElement> models) => models.Elements("Fragment").Sum(f => (int?)f.Attribute("polygons") ?? 0);

        static XElement ModelView(string tag, XElement building, XElement model)
        {
            var main = MainFragment(model);
            return new XElement(tag, X("ID", Id(model)), X("BuildingID", Id(building)), X("Name", Attr(model, "name")), X("ExternalID", Attr(model, "externalId")),
                X("Surroundings", (bool?)model.Attribute("surroundings") ?? false), X("FileName", Attr(model, "fileName")), X("UploadedDate", (DateTime?)main?.Attribute("uploaded")),
                main == null ? X("MainUpload", null) : new XElement("MainUpload", X("FileName", Attr(model, "fileName")), X("ExternalID", Attr(main, "fileId")),
                    X("GeometrySelection", Attr(main, "geometry")), X("BoundingVolume", Attr(main, "bv")), X("UploadedDate", (DateTime)main.Attribute("uploaded")),
                    X("IsMainFile", true), X("PackagePath", Attr(main, "package")), X("SheetName", null), X("DrawingExternalID", null)));
        }

        /// <summary>The site's polygon account: all uploaded fragments of its models except those of the model named.</summary>
        static XElement Restrictions(XElement building, int? exceptModel)
        {
            var site = building.Parent;
            var models = site.Elements("Building").Elements("Model");
            return Value(X("MaxBuildingPolygons", (int)site.Attribute("maxPolygons")), X("UsedBuildingPolygons", Polygons(models.Where(m => Id(m) != exceptModel))),
                X("MaxDrawings", (int)site.Attribute("maxDrawings")), X("UsedDrawings", models.Elements("Fragment").Count(f => f.Attribute("drawing") != null)),
                X("HasElements", building.Elements("Model").Elements("Fragment").Any()), X("Surroundings", building.Elements("Model").Any(m => (bool?)m.Attribute("surroundings") == true)),
                X("LevelsAllowed", (bool?)site.Attribute("levelsAllowed") ?? false));
        }

        /// <summary>Finds where the document was published before (by its file id, else its file name) and warns when the chosen model came from another file.</summary>
        XElement ExportSettings(XElement user, Args a)
        {
            int siteId = a.Int("siteId"), modelId = a.Int("buildingModelId");
            string fileId = a.Str("documentEpisodeID"), fileName = a.Str("filename");
            var models = (siteId != 0 ? new[] { Site(user, siteId) } : Sites(user)).Elements("Building").Elements("Model").ToList();
            var found = models.FirstOrDefault(m => fileId != null && Attr(MainFragment(m), "fileId") == fileId) ?? models.FirstOrDefault(m => fileName != null && Attr(m, "fileName") == fileName);
            string conflict = null;
            if (modelId != 0)
            {
                var chosen = models.FirstOrDefault(m => Id(m) == modelId) ?? throw new Fault(InvalidInput, "Unknown building model " + modelId + ".");
                var main = MainFragment(chosen);
                if (main != null && Attr(main, "fileId") != fileId)
                    conflict = "\"" + Attr(chosen, "name") + "\" was last published from " + Attr(chosen, "fileName") + ".";
            }
            var building = found?.Parent;
            return Value(X("SelectedSiteID", building == null ? 0 : Id(building.Parent)), X("SelectedBuildingID", building == null ? 0 : Id(building)),
                X("SelectedBuildingName", Attr(building, "name")), X("SelectedModelID", found == null ? 0 : Id(found)), X("SelectedModelName", Attr(found, "name")),
                X("ModelConflictMessage", conflict));
        }

        XElement ValidateSelection(XElement user, Args a)
        {
            var site = Site(user, a.Int("siteId"));
            int buildingId = a.Int("buildingId"), modelId = a.OptInt("buildingModelId") ?? 0;
            var building = site.Elements("Building").FirstOrDefault(b => Id(b) == buildingId) ?? throw new Fault(InvalidInput, "Building " + buildingId + " is not on site " + Id(site) + ".");
            string fileId = a.Str("revitFileId"), externalId = null, title = null, message = null;
            if (modelId != 0)
            {
                var model = Model(building, modelId);
                externalId = Attr(model, "externalId");
                var main = MainFragment(model);
                if (main != null && Attr(main, "fileId") != fileId)
                {
                    title = "Replace model";
                    message = "\"" + Attr(model, "name") + "\" was last published from " + Attr(model, "fileName") + ". Replace it with " + a.Str("filename") + "?";
                }
            }
            else
            {
                var before = building.Elements("Model").FirstOrDefault(m => fileId != null && Attr(MainFragment(m), "fileId") == fileId);
                if (before != null)
                {
                    title = "Published before";
                    message = "This file was published before as \"" + Attr(before, "name") + "\". Publish it as a new model?";
                }
            }
            return Value(X("BuildingModelExternalId", externalId), X("ShowMsgBox", message != null), X("DisplayMessage", message), X("Title", title));
        }

        /// <summary>Keeps the fragments (their packages in the folder), the levels and the model; makes the model when none is named.</summary>
        XElement Upload(XElement user, Args a)
        {
            var building = Building(user, a.Int("buildingID"));
            var site = building.Parent;
            int modelId = a.OptInt("buildingModelID") ?? 0;
            var model = modelId != 0 ? Model(building, modelId) : null;
            var fragments = a.Items("fragments").ToList();
            if (fragments.Count == 0 || fragments.Any(f => string.IsNullOrEmpty(Text(f, "FileID"))))
                throw new Fault(InvalidInput, "The upload needs fragments with file ids.");
            foreach (var f in fragments)
                if (Text(f, "PayloadGuid") != null)
                    CompleteSlot(Text(f, "PayloadGuid"));
                else if (string.IsNullOrEmpty(Text(f, "FileData")))
                    throw new Fault(InvalidInput, "Fragment " + Text(f, "FileID") + " has neither data nor payload.");
            var levels = a.Items("levels").Select(l => new { Id = Text(l, "ExternalID"), Name = Text(l, "Name"), Elevation = Parse(Text(l, "Elevation"), "Elevation", XmlConvert.ToDouble), Has3D = Text(l, "Has3D") == "true" }).ToList();
            if (levels.Any(l => string.IsNullOrEmpty(l.Id)))
                throw new Fault(InvalidInput, "Each level needs an external id.");
            int polygons = fragments.Sum(f => Num(f, "PolygonCount")), used = Polygons(site.Elements("Building").Elements("Model").Where(m => m != model)), max = (int)site.Attribute("maxPolygons");
            if (used + polygons > max)
                throw new Fault(InvalidUserInput, "The model has " + polygons + " polygons; the account allows " + max + " and other models use " + used + ".");

            if (model == null)
            {
                modelId = NextId("Model");
                building.Add(model = Entry("Model", "id", modelId, "baseId", modelId));
            }
            model.SetAttributeValue("name", a.Str("modelName"));
            model.SetAttributeValue("fileName", a.Str("originalFileName"));
            model.SetAttributeValue("surroundings", a.Str("surroundings") == "true");
            if (!string.IsNullOrEmpty(a.Str("externalID")))
                model.SetAttributeValue("externalId", a.Str("externalID"));
            var deleted = a.Items("deletedFragments").Select(i => i.Value).ToList();
            model.Elements("Fragment").Where(f => deleted.Contains(Attr(f, "fileId"))).Remove();
            var drawings = new List<XElement>();
            foreach (var f in fragments)
            {
                string fileId = Text(f, "FileID"), package = null;
                if (!string.IsNullOrEmpty(Text(f, "FileData")))
                {
                    package = Path.Combine("packages", modelId + "-" + string.Concat(fileId.Split(Path.GetInvalidFileNameChars())) + ".zip");
                    Directory.CreateDirectory(Path.Combine(Folder, "packages"));
                    File.WriteAllBytes(Path.Combine(Folder, package), Parse(Text(f, "FileData"), "FileData", Convert.FromBase64String));
                }
                model.Elements("Fragment").Where(x => Attr(x, "fileId") == fileId).Remove();
                var fragment = Entry("Fragment", "id", NextId("Fragment"), "fileId", fileId, "polygons", Num(f, "PolygonCount"), "rooms", Num(f, "RoomCount"),
                    "main", Text(f, "IsMainFile") == "true", "bv", Text(f, "BoundingVolume"), "geometry", Text(f, "GeometrySelection"), "payload", Text(f, "PayloadGuid"),
                    "package", package, "drawing", Text(f.Element("Drawing"), "ExternalID"), "uploaded", DateTime.UtcNow);
                model.Add(fragment);
                if (fragment.Attribute("drawing") != null)
                    drawings.Add(fragment);
            }
            foreach (var l in levels)
            {
                var level = building.Elements("Level").FirstOrDefault(x => Attr(x, "externalId") == l.Id);
                if (level == null)
                    building.AddFirst(level = Entry("Level", "externalId", l.Id));
                level.SetAttributeValue("name", l.Name);
                level.SetAttributeValue("elevation", l.Elevation);
            }
            model.Elements("Level").Remove();
            model.Add(levels.Select(l => Entry("Level", "externalId", l.Id, "elevation", l.Elevation, "has3D", l.Has3D)));
            return Value(X("BuildingModelBaseID", (int)model.Attribute("baseId")), X("BuildingModelID", modelId),
                new XElement("Drawings", drawings.Select(d => Item(X("ExternalID", Attr(d, "drawing")), X("ID", Id(d))))));
        }

        XElement Slot(string guid) => Data.Elements("Slot").FirstOrDefault(s => guid != null && Attr(s, "guid") == guid) ?? throw new Fault(InvalidInput, "Unknown upload slot " + guid + ".");

        /// <summary>A slot whose file has arrived in full.</summary>
        XElement CompleteSlot(string guid)
        {
            var slot = Slot(guid);
            if (slot.Attribute("file") == null || slot.Elements("Part").Sum(p => (long)p.Attribute("length")) < (long)slot.Attribute("size"))
                throw new Fault(InvalidInput, "Upload slot " + guid + " holds no complete file.");
            return slot;
        }

        /// <summary>binaryupload.aspx: Upload writes the slot's file; UploadPart places a part at its offset in a file of the total size.</summary>
        XElement Binary(string name, Args a)
        {
            if (name != "Upload" && name != "UploadPart")
                throw new Fault(InvalidInput, "Unknown command " + name + ".");
            var slot = Slot(a.Str("slotGuid"));
            var data = a.Bytes("fileData");
            string file = Path.GetFileName(a.Str("filename") ?? "");
            if (file == "")
                throw new Fault(InvalidInput, "The file needs a name.");
            long offset = name == "Upload" ? 0 : a.Long("offset"), size = name == "Upload" ? data.Length : a.Long("totalsize");
            if (offset < 0 || offset + data.Length > size)
                throw new Fault(InvalidInput, "The part lies outside the file.");
            var path = Path.Combine(Folder, "uploads", Attr(slot, "guid"), file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (name == "Upload" || Attr(slot, "file") != Path.Combine("uploads", Attr(slot, "guid"), file) || (long?)slot.Attribute("size") != size)
                slot.Elements("Part").Remove();
            using (var stream = new FileStream(path, name == "Upload" ? FileMode.Create : FileMode.OpenOrCreate))
            {
                if (stream.Length != size)
                    stream.SetLength(size);
                stream.Position = offset;
                stream.Write(data, 0, data.Length);
            }
            slot.SetAttributeValue("file", Path.Combine("uploads", Attr(slot, "guid"), file));
            slot.SetAttributeValue("size", size);
            slot.Elements("Part").Where(p => (long)p.Attribute("offset") == offset).Remove();
            slot.Add(Entry("Part", "offset", offset, "length", data.Length));
            return null;
        }
    }
}
