/*
 * Data shapes exchanged with the box service through BoxCADServiceClient: commands send them as
 * arguments, and queries read them back from the XML response. BoxCADUploadData groups the
 * columns, folders and files for an upload. Each BoxCADFile carries its own BoxCADProperty list,
 * while BoxUploadMetaData describes one file sent by UploadFile. KeyValueStringString pairs are
 * the drawingExtenalAndName input of GetFiles and GetUploadData. The types hold public fields only
 * and no logic.
 */
using System;
using System.Collections.Generic;
using NavisworksPlugin.Box;
using System.Reflection;
using System.Runtime.Serialization;

namespace NavisworksPlugin.Box
{
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADErrorLogEntry
    {
        /// <summary>
        /// ProjectID and SiteRightsID are nullable, so a report may leave either unset.
        /// </summary>
        public Int32? ProjectID;
        public Int32? SiteRightsID;
        public String ExceptionMessage;
        public String ExceptionType;
        public String StackTrace;
        public String CustomMessage;
        public String UserMessage;
        public String Plugin;
        public String PluginVersion;
        public Boolean IsCritical;
        public String errorTrackingID;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public enum AssetTypeEnum
    {
        /// <summary>
        /// Numbering starts at 1, so default(AssetTypeEnum) is 0 and matches no member.
        /// </summary>
        Document = 1,
        Drawing = 2,
        Model = 3
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public enum PropertyTypeEnum
    {
        Text = 1,
        Integer = 2,
        Float = 3,
        Boolean = 4,
        Date = 5,
        Enum = 6,
        Color = 7,
        BIMRoomProperty = 8,
        Timespan = 9,
        Document = 10,
        Company = 11,
        Zone = 12,
        DateTime = 13,
        Note = 14,
        User = 15,
        Signature = 16,
        Conditional = 17,
        /// <summary>
        /// Invalid is 0 even though it is listed last, so an unset PropertyTypeEnum field reads as
        /// Invalid.
        /// </summary>
        Invalid = 0
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADColumn
    {
        public Int32 PropertyDefinitionMasterID;
        public String Name;
        public PropertyTypeEnum ValueType;
        public Int32 ColumnWidth;
        public List<AssetTypeEnum> Types;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADFile
    {
        public String Name;
        public String ExternalID;
        /// <summary>
        /// MasterID and FolderID are nullable, so a file may have neither.
        /// </summary>
        public Int32? MasterID;
        public Int32? FolderID;
        public String Version;
        public Boolean ModelFile;
        public String AssetTypeName;
        public List<BoxCADProperty> Properties;

        /// <summary>
        /// StatusCodeRequired, SelectableStatusKeyValues and SelectedStatusID are marked optional
        /// with DataMember(IsRequired = false).
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool StatusCodeRequired;
        [DataMember(IsRequired = false)]
        public List<KeyValueIntString> SelectableStatusKeyValues;
        [DataMember(IsRequired = false)]
        public int? SelectedStatusID;
        public string Path;

    }


    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADFolder
    {
        public Int32 ID;
        public String Name;
        /// <summary>
        /// Nullable, unlike ID, so a folder may have no ParentID.
        /// </summary>
        public Int32? ParentID;
        public Boolean HasWritePermission;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADProperty
    {
        public Int32 PropertyDefinitionMasterID;
        public PropertyTypeEnum PropertyType;
        public String DummyString;
        public DateTime? DummyDateTime;
        public List<String> DropdownValues;
        public String PropertyName;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADSettings
    {
        public Int32 ProjectID;
        public Boolean HasBoxPage;
        public Boolean UploadAllHiddden;
        public Boolean BoxUploadRequired;
        public List<String> AllowedDrawingExtension;
        public List<String> AllowedModelExtension;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCADUploadData
    {
        public List<BoxCADColumn> Columns;
        public List<BoxCADFolder> Folders;
        /// <summary>
        /// The same BoxCADFile shape that GetFiles returns and ValidateFiles takes.
        /// </summary>
        public List<BoxCADFile> Files;
        public Boolean ShowStatusColumn;
    }
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxCommentProjectSetting
    {
        public String ProjectName;
        public Int32? ProjectID;
        public Int32? SiteRightID;
        public Int32? SiteID;
    }
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BoxUploadMetaData
    {
        public String Filename;
        public Int32? MasterID;
        public Int32? FolderID;
        /// <summary>
        /// Holds plain KeyValueIntString pairs, unlike the BoxCADProperty list on BoxCADFile.
        /// </summary>
        public List<KeyValueIntString> Properties;
        [DataMember(IsRequired = false)]
        public int? StatusCodeID;
        [DataMember(IsRequired = false)]
        public string DbePdfFilePath = null;
    }
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class KeyValueIntString
    {
        public Int32 Key;
        public String Value;
    }
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class KeyValueStringString
    {
        public String Key;
        public String Value;
    }
}
