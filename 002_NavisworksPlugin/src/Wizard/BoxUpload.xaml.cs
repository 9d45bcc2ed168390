/*
 * Shows a wizard page listing the files to upload to Box for each exported model, where the user
 * sets folders, statuses and Box properties before committing. Activate clears the grid and runs
 * ViewModel.Activate on a thread-pool thread. That call creates a BoxService from the publishing
 * options, loads upload data per export model and builds one ListElement row per returned file. It
 * then raises GotColumns, and the page switches to its Dispatcher to rebuild the code-built
 * DataGrid columns, whose cell templates bind by index into each row's Properties collection.
 * Commit turns the rows into BoxCADFile objects, validates them locally and through the
 * BoxService, attaches each file to the export model whose GUID matches the row, then raises
 * CommitComplete. Options must be set, and Activate must finish, before Commit, because Commit
 * uses the BoxService and List created there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using NavisworksPlugin.Box;
using NavisworksPlugin.Components;
using NavisworksPlugin.Forms;
using NavisworksPlugin.Forms.Converters;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// Interaction logic for BoxUpload.xaml
    /// </summary>
    public partial class BoxUpload : UserControl, IPage
    {
        /// <summary>
        /// Creates the view model and stores it as DataContext, so the XAML bindings and the
        /// code-built columns resolve against it. Its ReadyChanged is forwarded to the page, and
        /// its GotColumns triggers a column rebuild.
        /// </summary>
        public BoxUpload()
        {
            InitializeComponent();

            Context = new ViewModel();
            Context.ReadyChanged += ContextReadyChanged;
            Context.GotColumns += CreateColumns;
        }

        /// <summary>
        /// Write-only, and forwards the options to the view model. ViewModel.Activate reads Auth,
        /// BoxSettings, ExportModels and Export3DRooms from them, so this must be set before
        /// Activate runs.
        /// </summary>
        public PublishingOptions Options
        {
            set { Context.Options = value; }
        }

        public string Title => "Box Upload";

        public event VoidEventHandler CommitComplete;

        public event EventHandler ReadyChanged;

        public bool NextEnabled => Context.NextEnabled;

        /// <summary>
        /// Skipped when Box settings are absent, when the settings turn the Box page off, or when
        /// 3D rooms are not exported. The null test comes first, so the short-circuiting || never
        /// reads members of a null BoxSettings.
        /// </summary>
        public bool SkipPage => Context.Options.BoxSettings == null || !Context.Options.BoxSettings.HasBoxPage || !Context.Options.Export3DRooms;
        /// <summary>
        /// Mirrors the grid's selection, refilled by DataGrid1_OnSelectionChanged and read by
        /// Path_Button_Click to decide which rows get a new folder.
        /// </summary>
        public List<ViewModel.ListElement> SelectedElements = new();

        /// <summary>
        /// The view model lives in DataContext, so assigning Context also rebinds the XAML. The
        /// getter uses a hard cast, so a DataContext of another type throws InvalidCastException.
        /// </summary>
        public ViewModel Context { get => (ViewModel)DataContext; set => DataContext = value; }

        /// <summary>
        /// Tracks only the columns added in code, so ClearColumns can remove them and leave any
        /// other grid columns in place.
        /// </summary>
        private List<DataGridColumn> CustomColumns;

        /// <summary>
        /// Re-raises the view model's readiness change as this page's ReadyChanged, with the same
        /// sender and arguments, so the wizard can re-read NextEnabled.
        /// </summary>
        private void ContextReadyChanged(object sender, EventArgs e)
        {
            ReadyChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Nulls the list first so old rows disappear at once. Then it runs the view model's
        /// Activate on a thread-pool thread so the Box calls do not block the UI, passing the
        /// Dispatcher as the work item state.
        /// </summary>
        public void Activate()
        {
            Context.List = null;
            ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }

        /// <summary>
        /// Does nothing unless a CommitComplete handler is attached. Otherwise it validates a
        /// snapshot of the rows and stops, after a message box, at the first problem. Only when
        /// both checks pass does it attach files to the export models and raise CommitComplete.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                // Each read of File builds a new BoxCADFile from the row's current values,
                // including packed properties, so validation sees the user's edits as they stand
                // now.
                var navisBoxUploadFiles = Context.List.Select(l => l.File).ToList();
                try
                {
                    // The local checks run first, so bad folders, extensions or names are reported
                    // without calling ValidateFiles.
                    if (!PreValidation(navisBoxUploadFiles))
                        return;
                    List<string> fileNamesToReplaceWithVersions = new();
                    // ValidateFiles returns warnings, and a null or empty result lets the commit
                    // go on. Any warnings are shown together, one per line, and the commit stops.
                    List<string> validateFilesWarnings = Context.BoxService.ValidateFiles(navisBoxUploadFiles, fileNamesToReplaceWithVersions);
                    if (validateFilesWarnings != null && validateFilesWarnings.Any())
                    {
                        MessageBox.Show(string.Join("\n",validateFilesWarnings));
                        return;
                    }
                }
                catch (Exception e)
                {
                    // An InvalidUserInputException carries text meant for the user and is shown as
                    // is, while any other exception gets a generic message. In both cases the
                    // commit ends here without raising CommitComplete.
                    if (e is BoxService.InvalidUserInputException)
                        MessageBox.Show(e.Message);
                    else
                        MessageBox.Show("An error ocurred while validating files for Box.");
                    return;
                }

                // Rows are matched to export models by model GUID, so rows loaded for model A in
                // Activate go only into model A's BoxFiles.
                foreach (var exportModel in Context.Options.ExportModels)
                {
                    foreach (var l in Context.List)
                    {
                        if (exportModel.model.Guid.Equals(l.modelGuid))
                        {
                            // File is read again here, producing new BoxCADFile objects apart from
                            // the ones validated above but built from the same row values.
                            exportModel.BoxFiles.Add(l.File);
                        }
                    }
                }

                // Reached only after every row passed both validations and was attached to its
                // export model.
                CommitComplete();
            }

        }

        /// <summary>
        /// Applies four checks in order and returns false at the first failure, after showing its
        /// message. Every file needs a folder, model files must end with an allowed model
        /// extension, drawings must end with an allowed drawing extension, and no file name may be
        /// only an extension.
        /// </summary>
        private bool PreValidation(List<BoxCADFile> files)
        {
            if (files.Any(l => !l.FolderID.HasValue))
            {
                MessageBox.Show("All files needs to have a folder selected.");
                return false;
            }

            // string.EndsWith(string) is case-sensitive, so with ".nwd" allowed, "Tower.nwd"
            // passes but "Tower.NWD" fails.
            if (files.Any(f => f.ModelFile && !Context.Options.BoxSettings.AllowedModelExtension.Any(e => f.Name.EndsWith(e))))
            {
                // The wording depends on how many extensions are allowed; Single is reached only
                // when Count is exactly one, so it cannot throw here.
                if (Context.Options.BoxSettings.AllowedModelExtension.Count() == 1)
                    MessageBox.Show("All model files must have the extension: " + Context.Options.BoxSettings.AllowedModelExtension.Single());
                else
                    MessageBox.Show("All model files must use one of these extensions: " + string.Join(", ", Context.Options.BoxSettings.AllowedModelExtension));
                return false;
            }

            if (files.Any(f => !f.ModelFile && !Context.Options.BoxSettings.AllowedDrawingExtension.Any(e => f.Name.EndsWith(e))))
            {
                if (Context.Options.BoxSettings.AllowedDrawingExtension.Count() == 1)
                    MessageBox.Show("All drawings must have the extension: " + Context.Options.BoxSettings.AllowedDrawingExtension.Single());
                else
                    MessageBox.Show("All drawings must use one of these extensions: " + string.Join(", ", Context.Options.BoxSettings.AllowedDrawingExtension));
                return false;
            }

            // Catches files whose whole name equals an allowed extension, such as a file named
            // just ".nwd", where nothing stands before the extension.
            if (files.Any(f => Context.Options.BoxSettings.AllowedDrawingExtension.Contains(f.Name) || Context.Options.BoxSettings.AllowedModelExtension.Contains(f.Name)))
            {
                MessageBox.Show("All files must have a name");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds SelectedElements from scratch on each selection change, so it matches the
        /// grid's SelectedItems rather than adding to older picks.
        /// </summary>
        private void DataGrid1_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItems = dataGrid1.SelectedItems;
            SelectedElements.Clear();
            foreach (var item in selectedItems)
            {
                SelectedElements.Add(item as ViewModel.ListElement);
            }
        }

        /// <summary>
        /// Builds a root-level folder (ParentID null) marked as writable, named by prefixing the
        /// given name with "Newproj_".
        /// </summary>
        private BoxCADFolder GetFolder(int id, string name)
        {
            return new BoxCADFolder { Name = "Newproj_" + name, ID = id, ParentID = null, HasWritePermission = true };
        }

        /// <summary>
        /// Opens the folder tree modally over the loaded Folders, then copies the chosen folder ID
        /// and path onto the selected rows that have no MasterID. Rows already in Box keep their
        /// folder. If the tree has no selected item, folderId is null, those rows lose their
        /// folder, and PreValidation later rejects them.
        /// </summary>
        private void Path_Button_Click(object sender, RoutedEventArgs e)
        {
            var form = new FormBoxFolderTree(Context.Folders);
            form.ShowDialog();

            var folderPath = form.GetSelectedFolderPath();
            int? folderId = form.SelectedFolderItem?.ID;

            foreach (var l in SelectedElements.Where(se => se.NewToBox))
            {
                // FolderID is a plain field with no change notification; only the Path assignment
                // updates the grid.
                l.FolderID = folderId;
                l.Path = folderPath;
            }
        }


        /// <summary>
        /// GotColumns is raised on the worker thread running Activate, so the rebuild runs on this
        /// control's Dispatcher as the DataGrid requires. Invoke blocks the worker until it is
        /// done, so the columns exist before the rows are published.
        /// </summary>
        private void CreateColumns(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ClearColumns();
                CreateColumnsInternal();
            });

        }

        /// <summary>
        /// Removes only the tracked columns and then forgets them, so calling it twice, or before
        /// any build, does nothing harmful.
        /// </summary>
        private void ClearColumns()
        {
            if (CustomColumns != null)
            {
                foreach (var col in CustomColumns)
                {
                    dataGrid1.Columns.Remove(col);
                }
                CustomColumns = null;
            }
        }

        /// <summary>
        /// Appends columns in a fixed order: Version when some file has a version, then Type, then
        /// Status when the upload data asks for it, then one column per Box column definition.
        /// Nothing is added while Columns is null, for instance when loading failed before any
        /// export model returned data.
        /// </summary>
        private void CreateColumnsInternal()
        {
            if (Context.Columns != null)
            {
                if (CustomColumns == null)
                    CustomColumns = new List<DataGridColumn>();

                // The Type column reuses the VersionStyle resource. The as cast gives null for a
                // resource that is not a Style, and DisplayColumn then keeps the default element
                // style.
                var versionStyle = dataGrid1.FindResource("VersionStyle") as Style;
                if (Context.ShowVersionsColumn)
                {
                    var versionCol = ColumnCreatorHelper.DisplayColumn("Version", 50, "Version", versionStyle);
                    dataGrid1.Columns.Add(versionCol);
                    CustomColumns.Add(versionCol);
                }

                var typeCol = ColumnCreatorHelper.DisplayColumn("Type", 50, "AssetType", versionStyle);
                dataGrid1.Columns.Add(typeCol);
                CustomColumns.Add(typeCol);

                if (Context.ShowStatusColumn)
                {
                    var statusCol = ColumnCreatorHelper.StatusPropertyColumn();
                    dataGrid1.Columns.Add(statusCol);
                    CustomColumns.Add(statusCol);
                }

                foreach (var c in Context.Columns)
                {
                    var column = CreateColumn(c);
                    dataGrid1.Columns.Add(column);
                    CustomColumns.Add(column);
                }
            }
        }

        /// <summary>
        /// Finds the property definition whose PropertyDefinitionMasterID matches the column, and
        /// uses its position in Context.Properties as the index in the cell binding path. Single
        /// throws unless exactly one property matches. Example: if the match is third in
        /// Properties, the cells bind to Properties[2].
        /// </summary>
        private DataGridColumn CreateColumn(BoxCADColumn column)
        {
            // Properties comes from the first file, while each row builds its own Properties from
            // its own file in that file's order. The index lines up across rows only while all
            // files list their properties in the same order.
            var prop = Context.Properties.Single(x => x.PropertyDefinitionMasterID == column.PropertyDefinitionMasterID);
            var propIndex = Context.Properties.IndexOf(prop);

            // Text and Note share a text box, Date and DateTime share a date picker, and Enum gets
            // a combo box. Any other value type returns null.
            switch (column.ValueType)
            {
                case PropertyTypeEnum.Text:
                case PropertyTypeEnum.Note:
                    return ColumnCreatorHelper.TextPropertyColumn(column, propIndex);
                case PropertyTypeEnum.Enum:
                    return ColumnCreatorHelper.EnumPropertyColumn(column, propIndex);
                case PropertyTypeEnum.DateTime:
                case PropertyTypeEnum.Date:
                    return ColumnCreatorHelper.DateDataGridColumnPropertyColumn(column, propIndex);

                default: return null;
            }
        }

        /// <summary>
        /// Holds the state shared between the worker-thread load and the UI: the Box data loaded in
        /// Activate (folders, column definitions, properties, BoxService), the rows, and the column
        /// flags the page reads when it builds columns.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public event EventHandler ReadyChanged;

            public event EventHandler GotColumns;

            private bool _NextEnabled;

            /// <summary>
            /// A change raises PropertyChanged and then posts ReadyChanged through _asyncOperation.
            /// The page is therefore told on the context captured when the view model was created,
            /// even when Activate sets the value from a worker thread. Setting the same value
            /// raises nothing.
            /// </summary>
            public bool NextEnabled
            {
                get => _NextEnabled;
                set
                {
                    if (_NextEnabled == value) return;
                    _NextEnabled = value;
                    OnPropertyChanged("NextEnabled");

                    _asyncOperation.Post(_ =>
                    {
                        ReadyChanged?.Invoke(null, null);
                    }, null);
                }
            }

            public PublishingOptions Options { get; set; }

            /// <summary>
            /// Both flags are overwritten for each export model handled in Activate, so the last
            /// model's data decides them.
            /// </summary>
            public bool ShowVersionsColumn = false;
            public bool ShowStatusColumn = false;

            /// <summary>
            /// Folders, Columns and Properties are likewise replaced per export model and end up
            /// holding the last model's data.
            /// </summary>
            public List<BoxCADFolder> Folders;
            public List<BoxCADColumn> Columns;
            public List<BoxCADProperty> Properties;
            public BoxService BoxService;

            private ObservableItemCollection<ListElement> _List;

            /// <summary>
            /// Captures the SynchronizationContext current on the thread that builds the view
            /// model; the page builds it in its constructor. Post queues callbacks onto that
            /// context without blocking the caller.
            /// </summary>
            private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

            /// <summary>
            /// Runs on a thread-pool thread. It disables Next, creates a new BoxService, loads
            /// upload data for each export model and builds rows. Then it raises GotColumns,
            /// publishes the rows and sets NextEnabled to whether loading succeeded.
            /// </summary>
            public void Activate(object odispatcher)
            {
                NextEnabled = false;

                // A new BoxService is made on each activation, and Commit later uses this same
                // instance for ValidateFiles.
                BoxService = new BoxService(Options.Auth, Options.BoxSettings.ProjectID, Options.BoxServiceEndpoint);

                List<ListElement> newList = new List<ListElement>();

                var keyValues = new List<KeyValueStringString>();

                var boxIdNavisworksNameDict = keyValues.ToDictionary(x => x.Key, x => x.Value);

                var success = true;
                try
                {
                    foreach (var exportModel in Options.ExportModels)
                    {
                        // The model's file name without its extension becomes the upload name and
                        // the title of its model rows; for example "Tower.nwd" gives "Tower".
                        string newName = Path.GetFileNameWithoutExtension(exportModel.FileName);

                        // A BuildingModelID of 0 is passed as null.
                        var navisBoxUploadData = BoxService.GetUploadData2(keyValues, Options.Export3DRooms, newName,
                            exportModel.BuildingModelID == 0 ? null : exportModel.BuildingModelID, Options.BuildingBaseID);

                        Folders = navisBoxUploadData.Folders;
                        Columns = navisBoxUploadData.Columns;

                        foreach (var navisBoxUploadFile in navisBoxUploadData.Files)
                        {
                            // The row starts on the status whose key matches the file's
                            // SelectedStatusID, or else on the first selectable status. With no
                            // selectable statuses, statusVal is null and SelectedStatus stays
                            // null. SingleOrDefault throws if two statuses share the key, and the
                            // catch below then marks the load as failed.
                            var statusVal = navisBoxUploadFile.SelectableStatusKeyValues
                                                .SingleOrDefault(s => s.Key == navisBoxUploadFile.SelectedStatusID) ??
                                            navisBoxUploadFile.SelectableStatusKeyValues.FirstOrDefault();

                            // Copies the statuses into view items with Key and Value; the Status
                            // column shows them by Value and stores the choice by Key.
                            var selectableStatuses = new ObservableItemCollection<ViewKeyValueIntString>(navisBoxUploadFile.SelectableStatusKeyValues.Select(s => new ViewKeyValueIntString
                            {
                                Key = s.Key,
                                Value = s.Value
                            }).ToList());

                            // Model and drawing rows differ only in Title. Model rows use the
                            // export name, while drawing rows look up a name by ExternalID and
                            // otherwise use the Box file name. Each property gets Drawing =
                            // !ModelFile, which drives column visibility.
                            if (navisBoxUploadFile.ModelFile)
                            {
                                newList.Add(new ListElement
                                {
                                    Title = newName,
                                    FileName = navisBoxUploadFile.Name,
                                    ExternalID = navisBoxUploadFile.ExternalID,
                                    Path = navisBoxUploadFile.Path,
                                    Version = navisBoxUploadFile.Version,
                                    FolderID = navisBoxUploadFile.FolderID,
                                    MasterID = navisBoxUploadFile.MasterID,
                                    ModelFile = navisBoxUploadFile.ModelFile,
                                    Properties = new ObservableItemCollection<ViewPropertyValue>(
                                        navisBoxUploadFile.Properties.Select(
                                            p => ViewPropertyValue.From(p, !navisBoxUploadFile.ModelFile)).ToList()),
                                    AssetType = navisBoxUploadFile.AssetTypeName,
                                    modelGuid = exportModel.model.Guid,
                                    SelectedStatus = statusVal?.Key,
                                    StatusCodeRequired = navisBoxUploadFile.StatusCodeRequired,
                                    SelectableStatuses = selectableStatuses
                                });
                            }
                            else
                            {
                                newList.Add(new ListElement
                                {
                                    Title = boxIdNavisworksNameDict.TryGetValue(navisBoxUploadFile.ExternalID, out var drawingName) ? drawingName : navisBoxUploadFile.Name,
                                    FileName = navisBoxUploadFile.Name,
                                    ExternalID = navisBoxUploadFile.ExternalID,
                                    Path = navisBoxUploadFile.Path,
                                    Version = navisBoxUploadFile.Version,
                                    FolderID = navisBoxUploadFile.FolderID,
                                    MasterID = navisBoxUploadFile.MasterID,
                                    ModelFile = navisBoxUploadFile.ModelFile,
                                    Properties = new ObservableItemCollection<ViewPropertyValue>(
                                        navisBoxUploadFile.Properties.Select(
                                            p => ViewPropertyValue.From(p, !navisBoxUploadFile.ModelFile)).ToList()),
                                    AssetType = navisBoxUploadFile.AssetTypeName,
                                    modelGuid = exportModel.model.Guid,
                                    SelectedStatus = statusVal?.Key,
                                    StatusCodeRequired = navisBoxUploadFile.StatusCodeRequired,
                                    SelectableStatuses = selectableStatuses
                                });
                            }
                        }

                        // Column bindings are indexed against this list, taken from the first
                        // file. First throws when the data has no files, and the catch then marks
                        // the load as failed.
                        Properties = navisBoxUploadData.Files.First().Properties;

                        // The Version column is shown when at least one file has a version that is
                        // not blank.
                        ShowVersionsColumn = navisBoxUploadData.Files.Any(f => !String.IsNullOrWhiteSpace(f.Version));
                        ShowStatusColumn = navisBoxUploadData.ShowStatusColumn;
                    }
                }
                catch (Exception e)
                {
                    // Only InvalidUserInputException messages reach the user. Any exception stops
                    // processing of the remaining export models and leaves success false, so Next
                    // stays disabled. Rows built before the failure are still published below.
                    if (e is BoxService.InvalidUserInputException)
                        MessageBox.Show(e.Message);
                    success = false;
                }

                // Raised even after a failure, so the page rebuilds columns from whatever Columns
                // holds. The page handler blocks this thread until the columns exist, so they are
                // in place before the rows arrive.
                GotColumns?.Invoke(this, EventArgs.Empty);

                // Empties the previous collection, and replaces it only when rows were built.
                // Otherwise List keeps the emptied collection, or the null the page set.
                List?.Clear();
                if (newList != null && newList.Any())
                    List = new ObservableItemCollection<ListElement>(newList);

                // Set last, so ReadyChanged fires once the columns and List are in place.
                NextEnabled = success;
            }

            /// <summary>
            /// The setter raises PropertyChanged("List") on every assignment, even of the same
            /// value, so the grid rebinds to the new rows.
            /// </summary>
            public ObservableItemCollection<ListElement> List
            {
                get => _List;
                set
                {
                    _List = value;
                    OnPropertyChanged("List");
                }
            }

            /// <summary>
            /// One grid row: a file to upload, with its Box identity, folder, version, asset type,
            /// editable properties and status choice. File turns it back into a BoxCADFile. Only
            /// the property wrappers raise change notifications; the public fields ExternalID,
            /// FolderID, MasterID, ModelFile and StatusCodeRequired change silently.
            /// </summary>
            public class ListElement : INotifyPropertyChanged
            {
                /// <summary>
                /// Backing value for FileName; writing it directly skips the notification.
                /// </summary>
                public string _Name { get; set; }

                public string FileName
                {
                    get => _Name; set
                    {
                        if (_Name != value)
                        {
                            _Name = value; OnPropertyChanged("FileName");
                        }
                    }
                }
                public string ExternalID;
                public int? FolderID;
                public int? MasterID;
                public bool ModelFile;

                public string _NavisworksName { get; set; }
                public string Title
                {
                    get => _NavisworksName; set
                    {
                        if (_NavisworksName != value)
                        {
                            _NavisworksName = value; OnPropertyChanged("Title");
                        }
                    }
                }

                public string _Version { get; set; }
                public string Version
                {
                    get => _Version; set
                    {
                        if (_Version != value)
                        {
                            _Version = value; OnPropertyChanged("Version");
                        }
                    }
                }


                public string _Path { get; set; }
                public string Path
                {
                    get => _Path; set
                    {
                        if (_Path != value)
                        {
                            _Path = value; OnPropertyChanged("Path");
                        }
                    }
                }

                private string _AssetType { get; set; }
                public string AssetType
                {
                    get => _AssetType; set
                    {
                        if (_AssetType != value)
                        {
                            _AssetType = value; OnPropertyChanged("AssetType");
                        }
                    }
                }

                private ObservableItemCollection<ViewPropertyValue> _Properties;
                private ObservableItemCollection<ViewKeyValueIntString> _SelectableStatuses;
                public bool StatusCodeRequired;
                private int? _SelectedStatus { get; set; }
                public int? SelectedStatus
                {
                    get => _SelectedStatus;
                    set
                    {
                        if (_SelectedStatus != value)
                        {
                            _SelectedStatus = value;
                            OnPropertyChanged("SelectedStatus");
                        }

                    }
                }

                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// True when the row has no MasterID. Path_Button_Click changes folders only for
                /// such rows.
                /// </summary>
                public bool NewToBox => !MasterID.HasValue;

                /// <summary>
                /// GUID of the export model that produced this row, which Commit uses to hand the
                /// file to that model.
                /// </summary>
                public Guid modelGuid { get; set; }

                /// <summary>
                /// Alias for StatusCodeRequired. The Status column binds its combo box visibility
                /// to it, so the picker's visibility follows whether the file requires a status
                /// code.
                /// </summary>
                public bool ShowStatusColumn
                {
                    get => StatusCodeRequired;
                    set
                    {
                        if (StatusCodeRequired != value)
                        {
                            StatusCodeRequired = value;
                            OnPropertyChanged("ShowStatusColumn");
                        }
                    }
                }

                private void OnPropertyChanged(string propertyName)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

                /// <summary>
                /// Builds a new BoxCADFile on every read from the row's current values, packing
                /// each property. Pack throws NotSupportedException for an unsupported property
                /// type, so reading File fails for a row holding such a property.
                /// </summary>
                public BoxCADFile File => new()
                {
                    ExternalID = ExternalID,
                    Name = FileName,
                    MasterID = MasterID,
                    FolderID = FolderID,
                    ModelFile = ModelFile,
                    Properties = Properties.Select(p => p.Pack()).ToList(),
                    Path = Path,
                    SelectedStatusID = SelectedStatus,
                    StatusCodeRequired = StatusCodeRequired
                };

                public ObservableItemCollection<ViewPropertyValue> Properties
                {
                    get => _Properties;
                    set
                    {
                        _Properties = value;
                        OnPropertyChanged("Properties");
                    }
                }

                public ObservableItemCollection<ViewKeyValueIntString> SelectableStatuses
                {
                    get => _SelectableStatuses;
                    set
                    {
                        _SelectableStatuses = value;
                        OnPropertyChanged("SelectableStatuses");
                    }
                }
            }

            /// <summary>
            /// Editable view of one Box property for one row. Text and enum values live in
            /// DisplayValue, dates in Date and combo choices in DropdownValues. Drawing tells the
            /// column templates whether the row is a drawing, and Pack turns the edits back into a
            /// BoxCADProperty.
            /// </summary>
            public class ViewPropertyValue : INotifyPropertyChanged
            {

                /// <summary>
                /// The property this view came from; Pack reads its PropertyType and
                /// PropertyDefinitionMasterID.
                /// </summary>
                public BoxCADProperty BaseProperty;

                public event PropertyChangedEventHandler PropertyChanged;

                public void OnPropertyChanged(string propertyName)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

                public bool _Drawing { get; set; }
                public bool Drawing {
                    get => _Drawing; set
                    {
                        if (_Drawing != value)
                        {
                            _Drawing = value;
                            OnPropertyChanged("Drawing");
                        }
                    }
                }

                public string _DisplayValue { get; set; }
                public string DisplayValue
                {
                    get => _DisplayValue; set
                    {
                        if (_DisplayValue != value)
                        {
                            _DisplayValue = value;
                            OnPropertyChanged("DisplayValue");
                        }
                    }
                }

                public DateTime? _Date { get; set; }
                public DateTime? Date
                {
                    get => _Date; set
                    {
                        if (_Date != value)
                        {
                            _Date = value;
                            OnPropertyChanged("Date ");
                        }
                    }
                }

                public List<string> _DropdownValues { get; set; }
                public List<string> DropdownValues
                {
                    get => _DropdownValues; set
                    {
                        if (_DropdownValues != value)
                        {
                            _DropdownValues = value;
                            OnPropertyChanged("DropdownValues");
                        }
                    }
                }

                /// <summary>
                /// Seeds the view from the Box property's DummyString, DummyDateTime and
                /// DropdownValues. drawing is true for drawing rows because Activate passes the
                /// negated ModelFile.
                /// </summary>
                public static ViewPropertyValue From(BoxCADProperty property, bool drawing)
                {

                    return new ViewPropertyValue
                    {
                        DisplayValue = property.DummyString,
                        Date = property.DummyDateTime,
                        DropdownValues = property.DropdownValues,
                        BaseProperty = property,
                        Drawing = drawing
                    };
                }

                /// <summary>
                /// Writes each supported type back as a string in DummyString, together with only
                /// the definition ID. Text, note and enum values are written as entered, and dates
                /// as tick counts. Other property types throw NotSupportedException.
                /// </summary>
                public BoxCADProperty Pack()
                {
                    string dummyString;
                    switch (BaseProperty.PropertyType)
                    {
                        case PropertyTypeEnum.Text:
                        case PropertyTypeEnum.Note:
                            dummyString = DisplayValue;
                            break;
                        case PropertyTypeEnum.DateTime:
                        case PropertyTypeEnum.Date:
                            // Example: DateTime.MinValue packs to "0", and a null Date packs to a
                            // null string.
                            dummyString = Date?.Ticks.ToString();
                            break;
                        case PropertyTypeEnum.Enum:
                            dummyString = DisplayValue;
                            break;
                        default:
                            throw new NotSupportedException();
                    }

                    return new BoxCADProperty
                    {
                        PropertyDefinitionMasterID = BaseProperty.PropertyDefinitionMasterID,
                        DummyString = dummyString
                    };
                }
            }

            /// <summary>
            /// Key-value item for the status combo box, shown by Value and selected by Key. Setting
            /// Key or Value raises no notification.
            /// </summary>
            public class ViewKeyValueIntString : INotifyPropertyChanged
            {
                public event PropertyChangedEventHandler PropertyChanged;

                public void OnPropertyChanged(string propertyName)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

                public int Key { get; set; }

                public string Value { get; set; }
            }
        }

        /// <summary>
        /// Builds DataGrid columns in code. The property column templates bind each cell to
        /// Properties[index] on the row, so the index must match the property's position in that
        /// row's Properties collection.
        /// </summary>
        public static class ColumnCreatorHelper
        {
            /// <summary>
            /// Read-only text column bound by property name on the row and refreshed on
            /// PropertyChanged. The style is applied only when it is not null.
            /// </summary>
            public static DataGridColumn DisplayColumn(string columnName, int width, string bindingName, Style style)
            {
                var versionColumn = new DataGridTextColumn();
                versionColumn.Header = columnName;
                versionColumn.Width = width;
                if (style != null)
                    versionColumn.ElementStyle = style;
                versionColumn.IsReadOnly = true;
                versionColumn.Binding = new Binding()
                {
                    Path = new PropertyPath(bindingName),
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                return versionColumn;

            }

            /// <summary>
            /// Template column showing the row's Path, with a 23-wide "..." button aligned to the
            /// cell's right edge that calls the given click handler.
            /// </summary>
            public static DataGridColumn PathColumn(RoutedEventHandler clickHandler)
            {

                var folderColumn = new DataGridTemplateColumn();

                folderColumn.Header = "Path";
                folderColumn.Width = 250;

                DataTemplate template = new DataTemplate();
                var rootPanel = new FrameworkElementFactory(typeof(Grid));
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding()
                {
                    Path = new PropertyPath("Path"),
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                var button = new FrameworkElementFactory(typeof(Button));
                button.SetValue(Button.HorizontalAlignmentProperty, HorizontalAlignment.Right);
                button.SetValue(Button.WidthProperty, Convert.ToDouble(23));
                button.SetValue(Button.ContentProperty, "...");
                button.AddHandler(Button.ClickEvent, clickHandler);
                rootPanel.AppendChild(text);
                rootPanel.AppendChild(button);
                template.VisualTree = rootPanel;

                folderColumn.CellTemplate = template;
                return folderColumn;

            }

            /// <summary>
            /// Text column that edits one property's DisplayValue. It shows on every row when the
            /// column applies to both models and drawings. It follows the row's Drawing flag
            /// through the converter when it applies to drawings only, and the inverted flag for
            /// models only. It is hidden when it applies to neither.
            /// </summary>
            public static DataGridColumn TextPropertyColumn(BoxCADColumn columnData, int propertyIndex)
            {
                var isModelRow = columnData.Types.Contains(AssetTypeEnum.Model);
                var isDrawingRow = columnData.Types.Contains(AssetTypeEnum.Drawing);

                var column = new DataGridTemplateColumn();
                column.Header = columnData.Name;
                // Width never falls below 100: a ColumnWidth of 60 gives 100, and 180 gives 180.
                column.Width = Math.Max(100, columnData.ColumnWidth);

                DataTemplate template = new DataTemplate();
                var propertyArray = "Properties";
                var propertyValue = "DisplayValue";
                // With propertyIndex 2 this is Properties[2].DisplayValue, resolved against the
                // row's ListElement.
                var path = new PropertyPath($"{propertyArray}[{propertyIndex}].{propertyValue}");

                var dwgFlagPath = "Drawing";
                var pathFlag = new PropertyPath($"{propertyArray}[{propertyIndex}].{dwgFlagPath}");

                var textBox = new FrameworkElementFactory(typeof(TextBox));
                textBox.SetBinding(TextBox.TextProperty, new Binding()
                {
                    Path = path,
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
                textBox.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

                if (isDrawingRow && isModelRow)
                    textBox.SetValue(Control.VisibilityProperty, Visibility.Visible);
                else if (isDrawingRow)
                {
                    textBox.SetBinding(Control.VisibilityProperty, new Binding()
                    {
                        Path = pathFlag,
                        Converter = new BoolToVisibilityConverter(),
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                }
                else if (isModelRow)
                {
                    textBox.SetBinding(Control.VisibilityProperty, new Binding()
                    {
                        Path = pathFlag,
                        Converter = new BoolToVisibilityConverter() { Inverse = true },
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                }
                else
                    textBox.SetValue(Control.VisibilityProperty, Visibility.Hidden);

                template.VisualTree = textBox;

                column.CellTemplate = template;
                return column;
            }

            /// <summary>
            /// Same width and visibility rules as TextPropertyColumn, with a DatePicker whose
            /// SelectedDate binds to the property's Date.
            /// </summary>
            public static DataGridColumn DateDataGridColumnPropertyColumn(BoxCADColumn columnData, int propertyIndex)
            {
                var isModelRow = columnData.Types.Contains(AssetTypeEnum.Model);
                var isDrawingRow = columnData.Types.Contains(AssetTypeEnum.Drawing);

                var column = new DataGridTemplateColumn();
                column.Header = columnData.Name;
                column.Width = Math.Max(100, columnData.ColumnWidth);


                DataTemplate template = new DataTemplate();
                var propertyArray = "Properties";
                var propertyValue = "Date";
                var path = new PropertyPath($"{propertyArray}[{propertyIndex}].{propertyValue}");

                var dwgFlagPath = "Drawing";
                var pathFlag = new PropertyPath($"{propertyArray}[{propertyIndex}].{dwgFlagPath}");

                var textBox = new FrameworkElementFactory(typeof(DatePicker));
                textBox.SetBinding(DatePicker.SelectedDateProperty, new Binding()
                {
                    Path = path,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                textBox.SetValue(DatePicker.IsTodayHighlightedProperty, true);
                textBox.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

                if (isDrawingRow && isModelRow)
                    textBox.SetValue(Control.VisibilityProperty, Visibility.Visible);
                else if (isDrawingRow)
                {
                    textBox.SetBinding(Control.VisibilityProperty, new Binding()
                    {
                        Path = pathFlag,
                        Converter = new BoolToVisibilityConverter(),
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                }
                else if (isModelRow)
                {
                    textBox.SetBinding(Control.VisibilityProperty, new Binding()
                    {
                        Path = pathFlag,
                        Converter = new BoolToVisibilityConverter() { Inverse = true },
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                }
                else
                    textBox.SetValue(Control.VisibilityProperty, Visibility.Hidden);

                template.VisualTree = textBox;

                column.CellTemplate = template;
                return column;
            }

            /// <summary>
            /// Same width and visibility rules, with a combo box listing the property's
            /// DropdownValues. The chosen string is written to DisplayValue, which Pack sends for
            /// Enum properties.
            /// </summary>
            public static DataGridColumn EnumPropertyColumn(BoxCADColumn columnData, int propertyIndex)
            {
                var isModelRow = columnData.Types.Contains(AssetTypeEnum.Model);
                var isDrawingRow = columnData.Types.Contains(AssetTypeEnum.Drawing);

                var column = new DataGridTemplateColumn();
                column.Header = columnData.Name;
                column.Width = Math.Max(100, columnData.ColumnWidth);


                DataTemplate template = new DataTemplate();

                var propertyArray = "Properties";
                var propertySourceValue = "DropdownValues";
                var propertyValue = "DisplayValue";

                var sourcePath = new PropertyPath($"{propertyArray}[{propertyIndex}].{propertySourceValue}");

                var path = new PropertyPath($"{propertyArray}[{propertyIndex}].{propertyValue}");

                var dwgFlagPath = "Drawing";
                var pathFlag = new PropertyPath($"{propertyArray}[{propertyIndex}].{dwgFlagPath}");

                var comboBox = new FrameworkElementFactory(typeof(ComboBox));
                comboBox.SetBinding(Selector.SelectedItemProperty, new Binding()
                {
                    Path = path,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                comboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding()
                {
                    Path = sourcePath,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                comboBox.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

                if (isDrawingRow && isModelRow)
                    comboBox.SetValue(Control.VisibilityProperty, Visibility.Visible);
                else if (isDrawingRow)
                {
                    comboBox.SetBinding(Control.VisibilityProperty, new Binding()
                    {
                        Path = pathFlag,
                        Converter = new BoolToVisibilityConverter(),
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                }
                else if (isModelRow)
                {
                    comboBox.SetBinding(Control.VisibilityProperty, new Binding()
                    {
                        Path = pathFlag,
                        Converter = new BoolToVisibilityConverter() { Inverse = true },
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                }
                else
                    comboBox.SetValue(Control.VisibilityProperty, Visibility.Hidden);

                template.VisualTree = comboBox;

                column.CellTemplate = template;
                return column;
            }

            /// <summary>
            /// Status combo box bound to the row itself rather than to Properties. Items come from
            /// SelectableStatuses, and the visibility follows the row's ShowStatusColumn.
            /// </summary>
            public static DataGridColumn StatusPropertyColumn()
            {
                var column = new DataGridTemplateColumn();

                column.Header = "Status";
                column.Width = 250;

                DataTemplate template = new DataTemplate();

                var propertyValue = "SelectedStatus";

                var propertyArraySource = "SelectableStatuses";
                var path = new PropertyPath(propertyValue);

                var pathItemsSource = new PropertyPath(propertyArraySource);

                var pathFlag = new PropertyPath("ShowStatusColumn");

                var comboBox = new FrameworkElementFactory(typeof(ComboBox));
                comboBox.SetBinding(Selector.SelectedValueProperty, new Binding()
                {
                    Path = path,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

                comboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding()
                {
                    Path = pathItemsSource,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

                // The Value text is shown while the Key is written to SelectedStatus; for example,
                // picking the item with Key 3 sets SelectedStatus to 3.
                comboBox.SetValue(ComboBox.DisplayMemberPathProperty, "Value");
                comboBox.SetValue(ComboBox.SelectedValuePathProperty, "Key");

                comboBox.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

                comboBox.SetBinding(Control.VisibilityProperty, new Binding()
                {
                    Path = pathFlag,
                    Converter = new BoolToVisibilityConverter(),
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

                template.VisualTree = comboBox;

                column.CellTemplate = template;
                return column;
            }
        }

        /// <summary>
        /// Builds backslash-separated folder paths from a flat folder list by following ParentID
        /// links up to a folder with no parent.
        /// </summary>
        public static class FolderPathHelper
        {

            /// <summary>
            /// Returns an empty string for a null ID. Otherwise First throws when no folder has
            /// that ID.
            /// </summary>
            public static string GetFolderPath(int? folderID, List<BoxCADFolder> allFolders)
            {
                if (folderID == null)
                {
                    return "";
                }
                return GetFolderPath(allFolders.First(f => f.ID == folderID), allFolders);
            }

            /// <summary>
            /// Example: with Root (ID 1, no parent), A (ID 2, parent 1) and B (ID 3, parent 2),
            /// folder B yields "Root\A\B".
            /// </summary>
            public static string GetFolderPath(BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
            {
                var folderPathList = GetFolderPathRecursive(folder, allFolders);
                // The recursion collects names from the folder up to the root, so List.Reverse
                // flips them in place to read root first.
                folderPathList.Reverse();
                return String.Join("\\", folderPathList);
            }

            /// <summary>
            /// Returns the folder's name followed by its ancestors' names, nearest first. First
            /// throws if a ParentID names a folder missing from allFolders.
            /// </summary>
            private static List<string> GetFolderPathRecursive(BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
            {
                List<string> pathElements = new List<string>() { folder.Name };
                if (folder.ParentID == null)
                {
                    return pathElements;
                }
                var parentFolder = allFolders.First(f => f.ID == folder.ParentID);
                pathElements.AddRange(GetFolderPathRecursive(parentFolder, allFolders));
                return pathElements;
            }
        }
    }
}
