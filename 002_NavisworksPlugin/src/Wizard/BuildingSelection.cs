/*
 * Wizard page where the user picks a server site and building, then matches each model of the open
 * Navisworks document that has triangle geometry to an existing server building model or to a new
 * upload. The control owns a ViewModel whose Update methods run on thread-pool threads and form a
 * chain. Activate loads sites, a site change loads buildings, and a building change loads each
 * row's file list. Each step ends by recomputing NextEnabled, whose changes are posted back as
 * ReadyChanged and re-raised by the page. A visibility change loads the document's models as grid
 * rows on the dispatcher thread. Commit validates every checked row with the server, fills the
 * shared PublishingOptions, and raises CommitComplete only when every checked row passed and at
 * least one row was checked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using NavisworksPlugin.CADService;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// Interaction logic for BuildingSelection.xaml
    /// </summary>
    public partial class BuildingSelection : UserControl, Wizard.IPage
    {
        /// <summary>
        /// Typed view of DataContext. It is null in design mode, because the constructor then
        /// creates no ViewModel.
        /// </summary>
        public ViewModel Context
        {
            get { return (ViewModel) DataContext; }
            set { DataContext = value; }
        }

        #region IPage Members

        /// <summary>
        /// Passes through to the ViewModel's Options field. It must be assigned before Activate,
        /// because UpdateSites and the other loaders call Options.GetService.
        /// </summary>
        public PublishingOptions Options
        {
            get { return Context.Options; }
            set { Context.Options = value; }
        }

        /// <summary>
        /// Raised by Commit only after every checked model passed validation and at least one row
        /// was checked.
        /// </summary>
        public event Wizard.VoidEventHandler CommitComplete;

        public String Title => "Building Selection";

        #endregion

        public bool SkipPage => false;

        public bool NextEnabled => Context.NextEnabled;

        public BuildingSelection()
        {
            InitializeComponent();
            // In the designer no ViewModel is created, so Context, Options and the loaders cannot
            // be used there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                var viewModel = new ViewModel();
                DataContext = viewModel;
                // NextEnabled changes in the ViewModel surface here and are forwarded through this
                // page's ReadyChanged.
                Context.ReadyChanged += ContextReadyChanged;
            }
        }

        public event EventHandler ReadyChanged;

        /// <summary>
        /// Re-raises the ViewModel's ReadyChanged with the original sender and args. The ViewModel
        /// posts that event through its captured AsyncOperation, so this runs on the context where
        /// the ViewModel was built.
        /// </summary>
        private void ContextReadyChanged(object sender, EventArgs e)
        {
            if (ReadyChanged != null)
            {
                ReadyChanged(sender, e);
            }
        }

        /// <summary>
        /// Loaded can fire more than once for the same ComboBox, so the handler is detached before
        /// it is attached, which keeps it registered exactly once.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((ComboBox) sender).DropDownClosed -= ComboBox_OnDropDownClosed;
            ((ComboBox) sender).DropDownClosed += ComboBox_OnDropDownClosed;
        }

        /// <summary>
        /// The row's ModelMatch is passed as state, so UpdateRestrictionsInfo fetches export
        /// settings for that row before recomputing NextEnabled. Clearing the grid selection
        /// afterwards means CheckBox_Click and CheckBox_Click2, which apply a toggle to every
        /// selected row, start from no selected rows.
        /// </summary>
        private void ComboBox_OnDropDownClosed(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo, ((ComboBox) sender).DataContext);
            UnSelectModelGrid();
        }

        private void UnSelectModelGrid()
        {
            modelMatchGrid.UnselectAll();
        }

        /// <summary>
        /// Resets the page before reloading: ModelMatches and Sites become empty lists, and the
        /// site list stays disabled until UpdateSites finishes on a pool thread. UpdateSites
        /// ignores the Dispatcher it receives.
        /// </summary>
        public void Activate()
        {
            Context.ModelMatches = new List<object>();
            Context.Sites = new List<object>();
            Context.SitesEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateSites, Dispatcher);
        }

        /// <summary>
        /// Precondition: SelectedSite and SelectedBuilding must hold real ViewSite and ViewBuilding
        /// objects, since a list placeholder would make these casts throw. Nothing at all happens
        /// when CommitComplete has no subscriber.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                int siteid = ((ViewSite) Context.SelectedSite).ID;
                string lastPublishUrl = ((ViewSite) Context.SelectedSite).ProxyUrl;
                int rightId = ((ViewSite) Context.SelectedSite).AdminSiteRightsID;

                int buildingid = ((ViewBuilding) Context.SelectedBuilding).BuildingID;
                int baseId = ((ViewBuilding) Context.SelectedBuilding).BaseID;

                // Cleared before the checks below, so the IFC/RVT cancel leaves ExportModels empty
                // rather than holding an earlier result.
                Options.ExportModels.Clear();
                NavisworksClient service = Context.Options.GetService();

                BuildingModelSelection val = null;
                if (CheckForIfcRvt())
                    return;

                int filesSelected = 0;
                // Checked rows are validated one at a time, and the loop returns at the first
                // server failure or refusal. Rows already processed stay in ExportModels, but
                // CommitComplete is not raised.
                foreach (ModelMatch m in Context.ModelMatches)
                {
                    var checkedModel = m.CheckedModel as ViewModel.ModelListItem;
                    if (!checkedModel.Checked)
                        continue;
                    filesSelected++;
                    var selectedFile = (ViewModel.ModelListItem) m.SelectedFile;

                    // The "<new file>" entry has no server model, so it yields model ID 0 and no
                    // previous upload ID.
                    int modelId = selectedFile.Model != null ? selectedFile.Model.ID : 0;
                    string oldFileId = selectedFile.Model != null && selectedFile.Model.MainUpload != null
                        ? selectedFile.Model.MainUpload.ExternalID : null;

                    val = service.ValidateBuildingModelSelection(siteid, buildingid, modelId, checkedModel.FileID, checkedModel.FileName);

                    if (val == null)
                    {
                        MessageBox.Show("Error communicating with server");
                        return;
                    }

                    string fileId = val.BuildingModelExternalId;
                    // Blank IDs count as missing. For example, "  " becomes null, so a fresh GUID
                    // is used as ExternalID and OldExternalID is null.
                    if (fileId != null && fileId.Trim() == "") fileId = null;

                    string externalID = fileId == null ? Guid.NewGuid().ToString() : fileId;

                    // The server can ask for confirmation, and answering No aborts the whole
                    // commit.
                    if (val.ShowMsgBox)
                        if (MessageBox.Show(
                            checkedModel.FileName + " - " + val.DisplayMessage, 
                            checkedModel.FileName + " - " + val.Title,
                            MessageBoxButton.YesNo) == MessageBoxResult.No)
                        {
                            return;
                        }

                    // These Options values are shared by all export models. After the loop, the
                    // per-row ones (OldExternalID, OldFileID, SurroundingsOnly) hold the last
                    // checked row's values.
                    Options.SiteID = siteid;
                    Options.proxyUrl = lastPublishUrl;
                    Options.AdminSiteRightsID = rightId;
                    Options.BuildingID = buildingid;
                    Options.BuildingBaseID = baseId;
                    Options.OldExternalID = fileId;
                    Options.OldFileID = oldFileId;
                    Options.SurroundingsOnly = selectedFile.Surroundings;

                    // Each checked row adds one export model carrying its local file and source
                    // names, the matched server model ID (0 for a new file) and the chosen
                    // ExternalID.
                    var exportModel = new PublishingOptions.ExportModel();
                    exportModel.model = checkedModel.model;
                    exportModel.FileName = Path.GetFileName(checkedModel.model.FileName);
                    exportModel.SourceName = Path.GetFileName(checkedModel.model.SourceFileName);
                    exportModel.UploadRooms = checkedModel.UploadRooms;
                    exportModel.BuildingModelID = modelId;
                    exportModel.ModelName = selectedFile.ModelName;
                    exportModel.ExternalID = externalID;
                    Options.ExportModels.Add(exportModel);
                    // Once any checked row is surroundings-only, Export3DRooms stays true for this
                    // commit, because it is never cleared here.
                    if (Options.SurroundingsOnly)
                    {
                        Options.Export3DRooms = true;
                    }

                    // Box settings are fetched only when an endpoint is configured. They are
                    // fetched again for each checked row, so the last row's settings remain.
                    if (!string.IsNullOrWhiteSpace(Options.BoxServiceEndpoint))
                    {
                        // We need Box settings
                        try
                        {
                            var boxService = new BoxService(Options.Auth, 0, Options.BoxServiceEndpoint);
                            // Get settings from the site right
                            Options.BoxSettings = boxService.GetSettingsFromSiteRightID(rightId, modelId);
                        }
                        catch (Exception ex)
                        {
                            // Only InvalidUserInputException has its own message shown; any other
                            // failure shows a generic error and aborts.
                            if (ex is BoxService.InvalidUserInputException)
                                MessageBox.Show(ex.Message);
                            else
                                MessageBox.Show("Error communicating with server");
                            return;
                        }
                    }
                }

                // Reached when no row is checked. NextEnabled can still be true then, because
                // UpdateRestrictionsInfo only looks at checked rows.
                if (filesSelected == 0)
                {
                    MessageBox.Show(
                        "No files were selected\n" + "Please select at least one file and try again",
                        "No files", MessageBoxButton.OK);
                    return;
                }


                CommitComplete();
            }
        }

        /// <summary>
        /// Returns true when the user chose Cancel, which tells Commit to stop. Extensions are
        /// matched case-sensitively, so "model.IFC" is not counted and triggers no warning.
        /// </summary>
        private bool CheckForIfcRvt()
        {
            int countIFCSelected = 0;
            int countRVTSelected = 0;
            foreach (ModelMatch m in Context.ModelMatches)
            {
                var checkedModel = m.CheckedModel as ViewModel.ModelListItem;
                if (!checkedModel.Checked)
                    continue;

                var extension = Path.GetExtension(checkedModel.FileName);
                switch (extension)
                {
                    case ".ifc":
                        countIFCSelected++;
                        break;
                    case ".rvt":
                        countRVTSelected++;
                        break;
                }
            }


            // A single dialog covers all such files, however many of them are checked.
            if (countIFCSelected > 0 || countRVTSelected > 0)
            {
                if (MessageBox.Show("You are about to upload an Ifc or Rvt file\n" +
                 "This plugin is not suited for uploading these files. You should instead upload Ifc's directly at https://field.example/client/ or use the Calbedex Revit Plugin for rvt files." +
                 "\n\nClick 'OK' to continue anyways", "Uploading Rvt/Ifc", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the control's own Visibility rather than the grid's, then loads the document's
        /// models. The Dispatcher is passed so UpdateFiles can build the rows on the UI thread.
        /// </summary>
        private void modelMatchGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                Context.AccountRestrictions = "Loading document files...";
                ThreadPool.QueueUserWorkItem(Context.UpdateFiles, Dispatcher);
            }
        }


        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        #region VIEW MODEL

        /// <summary>
        /// One grid row: a local document model (CheckedModel) plus the server files it may be
        /// matched to. Inheriting from ViewModel gives it OnPropertyChanged, and the inherited
        /// constructor also gives each row empty Sites and Buildings lists.
        /// </summary>
        public class ModelMatch : ViewModel
        {
            /// <summary>
            /// Set when the row is built in UpdateFiles. The setter raises no PropertyChanged, so
            /// bindings see only the value present when they first read it.
            /// </summary>
            public object CheckedModel
            {
                get { return _checkedModel; }
                set
                {
                    if (_checkedModel == value)
                        return;
                    _checkedModel = value;
                }
            }

            /// <summary>
            /// Set by UpdateBuildingModels to the matching server file or "&lt;new file&gt;", or by
            /// the user's combo choice. UpdateRestrictionsInfo requires a ModelListItem here for
            /// every checked row.
            /// </summary>
            public object SelectedFile
            {
                get { return _Selected_File; }
                set
                {
                    if (_Selected_File == value) return;
                    _Selected_File = value;
                    OnPropertyChanged("SelectedFile");
                }
            }

            /// <summary>
            /// Replaced as a whole rather than edited. SiteChanged and BuildingChanged swap in
            /// empty lists, and UpdateBuildingModels assigns the new list after choosing
            /// SelectedFile.
            /// </summary>
            public List<object> Files
            {
                get { return _Files; }
                set
                {
                    if (_Files == value)
                        return;
                    _Files = value;
                    OnPropertyChanged("Files");
                }
            }


            #region SHIT
            private object _Selected_File { get; set; }
            private object _checkedModel;
            private object _uploadRooms;

            #endregion
            private List<object> _Files;
        }

        /// <summary>
        /// Page state shared between the UI thread and the pool threads that run the Update
        /// methods. Those methods assign whole new lists rather than editing the bound ones.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Set through the page's Options property; every loader and Commit call GetService on
            /// it.
            /// </summary>
            public PublishingOptions Options;
            private List<object> _sites;
            private List<object> _buildings;

            public ObservableCollection<ComboBoxItem> cbItems { get; set; }
            public ComboBoxItem SelectedcbItem { get; set; }

            public event EventHandler ReadyChanged;


            /// <summary>
            /// Starts null. Activate or UpdateFiles must assign it before any loader or selection
            /// handler iterates it.
            /// </summary>
            public List<object> _ModelMatches { get; set; }

            /// <summary>
            /// Captures the SynchronizationContext that is current when the ViewModel is
            /// constructed, so NextEnabled can post ReadyChanged back to that context from pool
            /// threads.
            /// </summary>
            private readonly AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);   


            /// <summary>
            /// Sites and Buildings start as empty lists, so bindings and the Buildings.Count check
            /// in UpdateFiles never see null.
            /// </summary>
            public ViewModel()
            {
                List<object> list = new List<object>();
                _sites = list;
                list = new List<object>();
                _buildings = list;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public List<object> Sites
            {
                get { return _sites; }
                set
                {
                    if (_sites == value)
                        return;
                    _sites = value;
                    OnPropertyChanged("Sites");
                }
            }

            public string AccountRestrictions
            {
                get { return _accountRestrictions; }
                set
                {
                    if (_accountRestrictions == value)
                        return;
                    _accountRestrictions = value;
                    OnPropertyChanged("AccountRestrictions");
                }
            }

            public List<object> Buildings
            {
                get { return _buildings; }
                set
                {
                    if (_buildings == value)
                        return;
                    _buildings = value;
                    OnPropertyChanged("Buildings");
                }
            }

            public List<object> ModelMatches
            {
                get { return _ModelMatches; }
                set
                {
                    if (_ModelMatches == value)
                        return;
                    _ModelMatches = value;
                    OnPropertyChanged("ModelMatches");
                }
            }

            public bool SitesEnabled
            {
                get { return _sitesEnabled; }
                set
                {
                    if (_sitesEnabled == value)
                        return;
                    _sitesEnabled = value;
                    OnPropertyChanged("SitesEnabled");
                }
            }

            public bool BuildingsEnabled
            {
                get { return _buildingsEnabled; }
                set
                {
                    if (_buildingsEnabled == value)
                        return;
                    _buildingsEnabled = value;
                    OnPropertyChanged("BuildingsEnabled");
                }
            }

            public bool BuildingModelsEnabled
            {
                get { return _buildingModelsEnabled; }
                set
                {
                    if (_buildingModelsEnabled == value)
                        return;
                    _buildingModelsEnabled = value;
                    OnPropertyChanged("BuildingModelsEnabled");
                    OnPropertyChanged("BuildingEditEnabled");
                }
            }

            public ExportSettings ExportSettings
            {
                get { return _ExportSettings; }
                set
                {
                    if (_ExportSettings == value)
                        return;

                    _ExportSettings = value;
                    OnPropertyChanged("ExportSettings");
                }
            }

            /// <summary>
            /// Set from pool threads by UpdateRestrictionsInfo and from the UI thread by the
            /// selection handlers. It raises "Ready" and "NextEnabled" on the calling thread, then
            /// posts ReadyChanged through _asyncOperation so listeners run on the captured context.
            /// Nothing is raised when the value is unchanged.
            /// </summary>
            public bool NextEnabled
            {
                get { return _continueEnabled; }
                set
                {
                    if (_continueEnabled == value)
                        return;
                    _continueEnabled = value;

                    OnPropertyChanged("Ready");
                    OnPropertyChanged("NextEnabled");
                    _asyncOperation.Post(state =>
                    {
                        if (ReadyChanged != null)
                            ReadyChanged(null, null);
                    }, null);
                }
            }

            public object SelectedSite
            {
                get { return _selectedSite; }
                set
                {
                    if (_selectedSite == value)
                        return;
                    _selectedSite = value;
                    OnPropertyChanged("SelectedSite");
                }
            }

            public object SelectedBuilding
            {
                get { return _selectedBuilding; }
                set
                {
                    if (_selectedBuilding == value)
                        return;
                    _selectedBuilding = value;
                    OnPropertyChanged("SelectedBuilding");
                }
            }

            public string Message
            {
                get { return _message; }
                set
                {
                    if (_message == value)
                        return;
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }


            /// <summary>
            /// Runs on a pool thread and ignores its argument. Builds the site list, then picks a
            /// default site from the saved export settings of each loaded model.
            /// </summary>
            internal void UpdateSites(object odispatcher)
            {
                var service = Options.GetService();
                List<object> targets = new List<object>();
                try
                {
                    List<ViewSite> sites = service.GetUserSites();

                    // Several sites get a "<select site>" prompt first, and none get a hint entry.
                    // A single site is listed alone, so it becomes targets[0] and is selected
                    // directly. A failed call leaves only "<server not responding>", so targets is
                    // never empty.
                    if (sites.Count > 1)
                    {
                        targets.Add(new ListPlaceholder<string>("<select site>"));
                    }
                    else if (sites.Count == 0)
                    {
                        targets.Add(new ListPlaceholder<string>("<use web interface to add site>"));
                    }

                    targets.AddRange(sites);
                }
                catch (Exception e)
                {
                    targets.Add(new ListPlaceholder<string>("<server not responding>"));
                }

                // Add name of application to the display name of the site
                foreach (var t1 in targets)
                {
                    if (t1 is ViewSite site)
                    {
                        StringBuilder sb1 = new StringBuilder();
                        foreach (var app in site.Applications.Distinct())
                        {
                            if (sb1.Length > 0)
                                sb1.Append(", ");
                            var str = app.ToString().Replace("CalbedexQA", "Calbedex Field").Replace("CalbedexBP", "Calbedex Project")
                                .Replace("CalbedexFreeBIM", "Calbedex BIM Viewer");
                            sb1.Append(str);
                        }

                        if (sb1.Length > 0)
                        {
                            site.Name = sb1.ToString() + ": " + site.Name;
                        }

                    }
                }

                // Assigned before the default is chosen, so SelectedSite refers to an entry of the
                // current list.
                Sites = targets;

                object target = null;
                var useDefaultTarget = true;

                // ModelMatches may still be the empty list set by Activate; then no saved site is
                // found and targets[0] is chosen.
                foreach (ModelMatch m in ModelMatches)
                {
                    ExportSettings settings = null;
                    // Asked with site ID 0 and model ID 0. Failures are swallowed, so such a model
                    // simply gives no hint.
                    try
                    {
                        var cm = m.CheckedModel as ViewModel.ModelListItem;
                        settings = service.GetExportSettings(0, cm.FileID, cm.FileName, 0);
                    }
                    catch
                    {
                    }

                    // A saved site wins only when all models that have one agree. Saved sites 7
                    // and 7 select site 7; sites 7 and 9 clear useDefaultTarget, and targets[0]
                    // (the prompt, when there are several sites) is selected instead.
                    if (settings != null && settings.SelectedSiteID != 0)
                    {
                        foreach (var site in targets)
                        {
                            if (site is ViewSite)
                            {
                                ViewSite viewsite = (ViewSite) site;
                                if (viewsite.ID == settings.SelectedSiteID)
                                {
                                    if (target != null && !(viewsite).Equals(target))
                                    {
                                        useDefaultTarget = false;
                                        target = viewsite;
                                        break;
                                    }
                                    target = viewsite;
                                    break;
                                }
                            }
                        }
                    }

                    if (settings != null)
                    {
                        // Each model overwrites the message, so the last model with settings
                        // decides what is shown.
                        AccountRestrictions = settings.ModelConflictMessage;
                    }
                }

                if (useDefaultTarget && target != null)
                {
                    SelectedSite = target;
                }
                else
                {
                    // Also reached when no model had a saved site.
                    SelectedSite = targets[0];
                }

                SitesEnabled = true;
            }

            /// <summary>
            /// Runs on a pool thread after SiteChanged and returns at once when a placeholder site
            /// is selected. Follows the same list and default rules as UpdateSites, keyed on the
            /// selected site's ID.
            /// </summary>
            internal void UpdateBuildings(object context)
            {
                if (!(SelectedSite is ViewSite)) return;

                ViewSite site = (ViewSite) SelectedSite;

                NavisworksClient service = Options.GetService();

                ViewBuilding[] buildings;
                try
                {
                    buildings = service.GetSiteBuildings(site.ID).ToArray();
                }
                catch (Exception e)
                {
                    // Null marks the failure, so the list gets only the "<server not responding>"
                    // entry.
                    buildings = null;
                }

                List<object> targets = new List<object>();

                if (buildings == null)
                {
                    targets.Add(new ListPlaceholder<string>("<server not responding>"));
                }
                else
                {

                    // Same placeholder scheme as for sites, so targets always has at least one
                    // entry for the fallback below.
                    if (buildings.Length > 1)
                    {
                        targets.Add(new ListPlaceholder<string>("<select building>"));
                    }
                    else if (buildings.Length == 0)
                    {
                        targets.Add(new ListPlaceholder<string>("<use web interface to add building>"));
                    }


                    targets.AddRange(buildings);
                }

                object target = null;
                var useDefaultTarget = true;
                foreach (ModelMatch m in ModelMatches)
                {
                    ExportSettings settings = null;
                    try
                    {
                        var cm = m.CheckedModel as ViewModel.ModelListItem;
                        settings = service.GetExportSettings(site.ID, cm.FileID, cm.FileName, 0);
                    }
                    catch
                    {
                    }

                    if (settings != null)
                    {
                        AccountRestrictions = settings.ModelConflictMessage;
                    }

                    // A saved building is used only when every model that names one names the same
                    // building; any disagreement falls back to targets[0].
                    if (settings != null && settings.SelectedBuildingID != 0)
                    {
                        foreach (var building in targets)
                        {
                            if (building is ViewBuilding)
                            {
                                var viewbuilding = building as ViewBuilding;
                                if (viewbuilding.BuildingID == settings.SelectedBuildingID)
                                {
                                    if (target != null && !(viewbuilding).Equals(target))
                                    {
                                        useDefaultTarget = false;
                                        target = viewbuilding;
                                        break;
                                    }
                                    target = viewbuilding;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (useDefaultTarget && target != null)
                {
                    SelectedBuilding = target;
                }
                else
                {
                    // SelectedBuilding is assigned before Buildings is replaced.
                    SelectedBuilding = targets[0];
                }

                Buildings = targets;
                BuildingsEnabled = true;
            }

            /// <summary>
            /// Context is the row's ModelMatch when called after a combo closes. It is null when
            /// queued without state, as ModelChanged and CheckBox_Click do, and then only
            /// NextEnabled is recomputed.
            /// </summary>
            internal void UpdateRestrictionsInfo(object context)
            {
                NavisworksClient service = Options.GetService();

                if (context != null)
                {
                    var mm = context as ModelMatch;
                    if (mm.SelectedFile is ViewModel.ModelListItem)
                    {
                        ExportSettings settings = null;

                        var selectedModel = ((ViewModel.ModelListItem) mm.SelectedFile).Model;
                        var selectedSite = SelectedSite as ViewSite;
                        try
                        {
                            var filename = Path.GetFileName(((ViewModel.ModelListItem) mm.CheckedModel).model.FileName);
                            // Uses the local model's Guid as the file ID. Site ID and model ID
                            // fall back to 0 when no real site or no server model is selected.
                            settings = service.GetExportSettings(selectedSite != null ? selectedSite.ID : 0, 
                                ((ViewModel.ModelListItem) mm.CheckedModel).model.Guid.ToString(),
                                filename,
                                selectedModel != null ? selectedModel.ID : 0);
                        }
                        catch
                        {
                            // Settings stays null after a failure, so the check below leaves this
                            // message in place.
                            AccountRestrictions = "Could not contact server";
                        }

                        if (settings != null)
                        {
                            AccountRestrictions = settings.ModelConflictMessage;
                        }
                    }
                }

                // Next is allowed only when building models are loaded and every checked row has a
                // real file selected. For example, one checked row still showing a placeholder
                // disables Next, while unchecked rows are ignored; with no checked rows val stays
                // true.
                var val = true;
                foreach (ModelMatch mm in ModelMatches)
                {
                    var cur = mm.CheckedModel as ViewModel.ModelListItem;
                    if (!(mm.SelectedFile is ViewModel.ModelListItem) && cur.Checked)
                    {
                        val = false;
                    }
                }

                NextEnabled = BuildingModelsEnabled && val;
            }

            /// <summary>
            /// Builds the display name as "file - ModelName". With cleanold, everything from the
            /// first " - " is dropped first, including a dash that was part of the file name:
            /// "a.nwd - Old" with ModelName "L1" becomes "a.nwd - L1". The names "From Navisworks"
            /// and "" add no suffix.
            /// </summary>
            internal static void UpdateFileName(ViewModel.ModelListItem item, bool cleanold = true)
            {
                var dash = " - ";
                if (item.FileName.Contains(dash) && cleanold) item.FileName = item.FileName.Substring(0, item.FileName.IndexOf(dash));

                if (item.ModelName != "From Navisworks" && item.ModelName != "")
                {
                    item.FileName = item.FileName + dash + item.ModelName;
                }
            }

            /// <summary>
            /// Runs on a pool thread and returns when a placeholder building is selected. Builds
            /// each row's file list and chooses its selection, then enables the column and
            /// recomputes NextEnabled.
            /// </summary>
            internal void UpdateBuildingModels(object context)
            {
                if (!(SelectedBuilding is ViewBuilding)) return;

                ViewBuilding building = (ViewBuilding) SelectedBuilding;

                NavisworksClient service = Options.GetService();
                List<ViewBuildingModel> models;
                try
                {
                    models = service.GetBuildingModels(building.BuildingID);
                }
                catch (Exception e)
                {
                    models = null;
                }

                // A failed restrictions call leaves LevelsAllowed at its previous value.
                try
                {
                    Options.LevelsAllowed = service.GetSiteRestrictions(building.BuildingID, null).LevelsAllowed;
                }
                catch (Exception e)
                {
                }

                foreach (ModelMatch mm in ModelMatches)
                {
                    List<object> results = new List<object>();
                    // On failure each row gets a single disabled placeholder, which the selection
                    // loop below skips.
                    if (models == null)
                    {
                        results.Add(new DisabledFilePlaceholder<string>("<server not responding>"));
                    }
                    else
                    {
                        List<ModelListItem> buildingModelitems = new List<ModelListItem>();
                        foreach (ViewBuildingModel mdl in models)
                        {
                            ModelListItem item = new ModelListItem
                            {
                                Model = mdl,
                                FileName = mdl.MainUpload != null ? mdl.MainUpload.FileName : null,
                                ModelName = mdl.Name,
                                Surroundings = mdl.Surroundings
                            };

                            // Entries without an upload name get a label so they still show in the
                            // list.
                            if (item.FileName == "" || item.FileName == null)
                            {
                                item.FileName = "<empty file>";
                            }

                            // cleanold is false because these names come straight from the server
                            // and carry no earlier suffix.
                            UpdateFileName(item, false);

                            buildingModelitems.Add(item);
                        }

                        // "<new file>" always comes first and has no server model; it stands for a
                        // new upload.
                        results.Add(new ModelListItem {FileName = "<new file>", ModelName = null, Surroundings = false, Model = null});
                        results.AddRange(buildingModelitems);
                    }

                    var current = mm.CheckedModel as ModelListItem;

                    // A server file uploaded from a different local model is disabled. "<new
                    // file>" and any file whose upload ID equals this row's FileID become
                    // SelectedFile, and a matching file comes later, so it wins. E.g. with FileID
                    // "g1" and files uploaded as g1 and g2, g2 is disabled and g1 is selected. A
                    // file without an upload stays enabled but is not auto-selected.
                    foreach (var filemodel in results)
                    {
                        ModelListItem fmodel = filemodel as ModelListItem;
                        if (fmodel == null)
                            continue;

                        var siteFileID = fmodel.Model != null && fmodel.Model.MainUpload != null
                            ? fmodel.Model.MainUpload.ExternalID
                            : null;
                        if (siteFileID != null && siteFileID != current.FileID)
                        {
                            fmodel.Enabled = false;
                        }
                        else
                        {
                            fmodel.Enabled = true;
                            if (siteFileID != null || fmodel.Model == null)
                                mm.SelectedFile = filemodel;
                        }
                    }

                    // Assigned after SelectedFile, so the new list arrives with its selection
                    // already chosen.
                    mm.Files = results;
                }

                BuildingModelsEnabled = true;
                UpdateRestrictionsInfo(null);
            }

            /// <summary>
            /// Runs on a pool thread with the page's Dispatcher as state. It waits 100 ms, then
            /// builds the rows synchronously on the dispatcher thread; back on the pool thread, it
            /// loads building models when buildings are listed.
            /// </summary>
            internal void UpdateFiles(object context)
            {
                Thread.Sleep(100);
                ((Dispatcher) context).Invoke(new System.Windows.Forms.MethodInvoker
                    (
                        () =>
                        {
                            var mms = new List<object>();
                            foreach (Model document in Options.Document.Models)
                            {
                                // Models without triangle geometry get no row.
                                if (!Extractor.HasTriangleGeometry(document.RootItem)) continue; // Only models with actual triangle geometry

                                // New rows start checked with room upload on. FileID is the
                                // model's Guid, which UpdateBuildingModels compares with server
                                // upload IDs.
                                var mli = new ModelListItem
                                {
                                    FileName = Path.GetFileName(document.FileName), FileID = document.Guid.ToString(),
                                    model = document, Color = System.Windows.Media.Brushes.Red, Checked = true, UploadRooms = true, Completion = 5,
                                    path = document.FileName
                                };
                                ModelMatch mm = new ModelMatch {CheckedModel = mli};
                                mms.Add(mm);
                            }

                            ModelMatches = mms;

                            if (ModelMatches.Count == 0)
                            {
                                AccountRestrictions = "The current document does not contain any files with triangle geometry. Please open one and try again.";
                            }
                            else
                            {
                                AccountRestrictions = "";
                            }
                        })
                );

                // Buildings may hold only placeholders; UpdateBuildingModels then returns at once
                // because no ViewBuilding is selected.
                if (ModelMatches.Count > 0 && Buildings.Count > 0)
                {
                    UpdateBuildingModels(this);
                }
            }

            #region SHIT

            private NavisworksPlugin.CADService.ExportSettings _ExportSettings;
            private string _accountRestrictions;
            private bool _buildingModelsEnabled;

            private bool _buildingsEnabled;

            private bool _sitesEnabled;
            private object _selectedBuilding;
            private object _selectedSite;

            private string _message;
            private bool _continueEnabled;

            #endregion
            /// <summary>
            /// Entry used both for a row's local model (CheckedModel) and for its server choices
            /// (Files). Local entries set model and FileID, server entries set Model, and "&lt;new
            /// file&gt;" sets neither.
            /// </summary>
            public class ModelListItem : INotifyPropertyChanged
            {   
                public string FileName { get; set; }
                private bool _enabled;
                /// <summary>
                /// Raises PropertyChanged on every set, even when the value is unchanged; Checked
                /// and UploadRooms behave the same way.
                /// </summary>
                public bool Enabled
                {
                    get { return _enabled; }
                    set
                    {
                        _enabled = value;

                        OnPropertyChanged("Enabled");
                    }
                }

                public bool Surroundings;

                public SolidColorBrush Color { get; set; }
                private bool _checked;
                public bool Checked
                {
                    get { return _checked; }
                    set
                    {
                        _checked = value;
                        OnPropertyChanged("Checked");
                    }
                }

                private bool _uploadRooms;
                public bool UploadRooms
                {
                    get { return _uploadRooms; }
                    set
                    {
                        _uploadRooms = value;
                        OnPropertyChanged("UploadRooms");
                    }
                }

                public string ModelName;
                public string FileID;
                public ViewBuildingModel Model;

                public Model model;

                public int Completion { get; set; }
                public string path { get; set; }

                public event PropertyChangedEventHandler PropertyChanged;
                protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
        #endregion

        /// <summary>
        /// Clears everything that depends on the site and disables it before UpdateBuildings
        /// refills it on a pool thread. Next stays off until the chain has run again.
        /// </summary>
        private void SiteChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.Buildings = new List<object>();
            Context.BuildingsEnabled = false;
            foreach (ModelMatch mm in Context.ModelMatches)
            {
                mm.Files = new List<object>();
            }

            Context.BuildingModelsEnabled = false;
            Context.NextEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateBuildings);
        }

        /// <summary>
        /// With no model rows there is nothing to match, so no load is queued and the file column
        /// stays disabled.
        /// </summary>
        private void BuildingChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (ModelMatch mm in Context.ModelMatches)
            {
                mm.Files = new List<object>();
            }

            Context.BuildingModelsEnabled = false;
            Context.NextEnabled = false;
            if(Context.ModelMatches.Count > 0)
                ThreadPool.QueueUserWorkItem(Context.UpdateBuildingModels);
        }

        /// <summary>
        /// Only a change that adds an item triggers a recompute; changes that only remove items are
        /// ignored.
        /// </summary>
        private void ModelChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
            }
        }

        /// <summary>
        /// Applies the clicked box's new state to every selected grid row, then recomputes
        /// NextEnabled. For example, with three rows selected, unchecking one unchecks all three.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            CheckBox curr = cb;
            if (curr != null && curr.IsChecked.HasValue)
                foreach (var r in modelMatchGrid.SelectedItems)
                {
                    ((r as ModelMatch).CheckedModel as ViewModel.ModelListItem).Checked = curr.IsChecked.Value;
                }

            ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
        }

        /// <summary>
        /// Same multi-row toggle for UploadRooms. NextEnabled is not recomputed, because it does
        /// not depend on room upload.
        /// </summary>
        private void CheckBox_Click2(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            CheckBox curr = cb;
            if (curr != null && curr.IsChecked.HasValue)
                foreach (var r in modelMatchGrid.SelectedItems)
                {
                    ((r as ModelMatch).CheckedModel as ViewModel.ModelListItem).UploadRooms = curr.IsChecked.Value;
                }
        }


        private void OnChecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens a service web page in the default browser.
        /// </summary>
        private void OpenBrowserClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://field.example/service/redirection.aspx");
        }

        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GridColumnFastEdit(sender as DataGridCell, e);
        }

        private void DataGridCell_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            GridColumnFastEdit(sender as DataGridCell, e);
        }

        /// <summary>
        /// Single-click editing for grid cells; read-only cells and cells already in edit mode are
        /// left alone. Checkbox cells get their cell or row selected, which puts the clicked row
        /// into the SelectedItems used by CheckBox_Click. Combo cells enter edit mode and open
        /// their drop-down at once.
        /// </summary>
        private static void GridColumnFastEdit(DataGridCell cell, RoutedEventArgs e)
        {
            if (cell == null || cell.IsEditing || cell.IsReadOnly)
                return;

            // Does nothing unless the cell sits inside a DataGrid.
            DataGrid dataGrid = FindVisualParent<DataGrid>(cell);
            if (dataGrid == null)
                return;

            if (!cell.IsFocused)
            {
                cell.Focus();
            }

            if (cell.Content is CheckBox)
            {
                if (dataGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
                {
                    if (!cell.IsSelected)
                        cell.IsSelected = true;
                }
                else
                {
                    DataGridRow row = FindVisualParent<DataGridRow>(cell);
                    if (row != null && !row.IsSelected)
                    {
                        row.IsSelected = true;
                    }
                }
            }
            else
            {
                var comboBox = cell.Content as ComboBox;
                if (comboBox != null)
                {
                    dataGrid.BeginEdit(e);
                    // Runs pending dispatcher work at Background priority and above, so the edit
                    // template is in place before the drop-down opens.
                    cell.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                    comboBox.IsDropDownOpen = true;
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself. Returns the first T found, or
        /// null at the root or when a parent is not a UIElement.
        /// </summary>
        private static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                var correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            return null;
        }
    }

}
