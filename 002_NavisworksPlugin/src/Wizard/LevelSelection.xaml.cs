/*
 * Builds the level-selection wizard page. Activate lists the grid levels of each grid system whose
 * name matches an export model, either directly or through a visible file item whose ancestor is
 * an export model. It then queues UpdateSettings on a pool thread, which fetches the building's
 * existing levels from the service, appends them as locked rows and sorts the list by elevation. A
 * row is disabled when its elevation lies within 0.2 of an existing level or of another checked
 * row, so checking one grid level locks its near-duplicates. NextEnabled is false while the fetch
 * runs and true afterwards, each change is posted as ReadyChanged to the UI thread, and Commit
 * rebuilds each export model's selectedLevels from the checked rows, matched by model Guid.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using System.Linq;
using System.Threading;
using System.Windows.Controls.Primitives;
using NavisworksPlugin.CADService;
using Application = Autodesk.Navisworks.Api.Application;
using Forms = System.Windows.Forms;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// Interaction logic for LevelSelection.xaml
    /// </summary>
    public partial class LevelSelection : System.Windows.Controls.UserControl, IPage
    {

        public ViewModel Context
        {
            get { return DataContext as ViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Stored on the ViewModel so UpdateSettings can reach it from the pool thread. It is null
        /// until assigned, and Activate, SkipPage and UpdateSettings all dereference it.
        /// </summary>
        public PublishingOptions Options { get { return Context.Options; } set { Context.Options = value; } }

        public string Title { get { return "Level Selection"; } }

        /// <summary>
        /// Runs a fresh document search on every read. The page is shown (false) only when levels
        /// are allowed and some grid system's name, with its extension removed, equals an export
        /// model file name or a visible file item name. Example: grid system "TowerA.nwc" matches
        /// export model "TowerA.rvt" because both reduce to "TowerA".
        /// </summary>
        public bool SkipPage
        {
            get
            {
                ModelItemCollection AllModelsInModel = GetModels();
                if(Context.Options.LevelsAllowed)
                {
                    GridSystemCollection gridSystems = Application.ActiveDocument.Grids.Systems;

                    foreach(GridSystem gs in gridSystems)
                    {
                        string systemName = System.IO.Path.GetFileNameWithoutExtension(gs.DisplayName);
                        if (Options.ExportModels.Any(models => System.IO.Path.GetFileNameWithoutExtension(models.FileName) == systemName) 
                            || AllModelsInModel.Any(m => System.IO.Path.GetFileNameWithoutExtension(m.DisplayName) == systemName))
                            return false;
                    }
                }
                return true;
            }
        }

        public LevelSelection()
        {
            InitializeComponent();
            // The ViewModel is built here on the UI thread, so its AsyncOperation captures this
            // thread's synchronization context.
            Context = new ViewModel();
            Context.ReadyChanged += ContextReadyChanged;
        }

        public void Activate()
        {
            // A new list on every activation, so the rows and checks from an earlier visit are
            // discarded.
            Context.LevelsList = new ObservableCollection<ViewModel.DialogLvData>();

            GridSystemCollection gridSystems = Application.ActiveDocument.Grids.Systems;
            ModelItemCollection AllModelsInModel = GetModels();
            foreach (GridSystem gs in gridSystems)
            {
                string systemName = System.IO.Path.GetFileNameWithoutExtension(gs.DisplayName);
                if (Options.ExportModels.Any(models => System.IO.Path.GetFileNameWithoutExtension(models.FileName) == systemName) 
                    || AllModelsInModel.Any(m => System.IO.Path.GetFileNameWithoutExtension(m.DisplayName) == systemName))
                {
                    // A direct match on the export model file name wins. Otherwise the matching
                    // file item's ancestors are searched for an export model whose FileName equals
                    // the ancestor's full display name, with the extension kept.
                    PublishingOptions.ExportModel selectedModel = Options.ExportModels.FirstOrDefault(models => System.IO.Path.GetFileNameWithoutExtension(models.FileName) == systemName);
                    if (selectedModel == null)
                    {
                        // Reaching this line means the export-model test above failed, so the
                        // second Any test matched and modelItem is not null.
                        ModelItem modelItem = AllModelsInModel.FirstOrDefault(m => System.IO.Path.GetFileNameWithoutExtension(m.DisplayName) == systemName);
                        foreach (ModelItem ancestor in modelItem.Ancestors)
                        {
                            selectedModel = Options.ExportModels.FirstOrDefault(models => models.FileName == ancestor.DisplayName);
                            if (selectedModel != null) break;
                        }
                    }
                    // A grid system with no resolvable export model adds no rows.
                    if (selectedModel == null) continue;
                    foreach (GridLevel gl in gs.Levels)
                    {
                        ViewModel.DialogLvData emp = new ViewModel.DialogLvData();
                        // Scaled by the document's unit factor and rounded to three decimals; for
                        // example, a scaled value of 12.34567 becomes 12.346.
                        emp.Elevation = Math.Round(gl.Elevation * Utils.GetScale(Application.ActiveDocument.Units),3);
                        emp.Name = gl.DisplayName;
                        emp.WizardName = gl.DisplayName;
                        emp.IsChecked = false;
                        // Commit copies this value unchanged into LevelInfo.ExternalID.
                        emp.ExternalID = gl.GetHashCode().ToString();
                        emp.SourceFile = systemName;
                        emp.IsEnabled = true;
                        emp.IsExisting = false;
                        // Commit looks up the export model by this Guid string to decide which
                        // model gets the level.
                        emp.ModelGuid = selectedModel.model.Guid.ToString();
                        Context.LevelsList.Add(emp);
                    }
                }
            }
            // The UI dispatcher is passed as the work-item state so UpdateSettings can marshal its
            // list edits back to the UI thread.
            ThreadPool.QueueUserWorkItem(Context.UpdateSettings, Dispatcher);
        }

        public event EventHandler ReadyChanged;

        private void ContextReadyChanged(object sender, EventArgs e)
        {
            if (ReadyChanged != null)
            {
                ReadyChanged(sender, e);
            }
        }

        public event RoutedEventHandler PreviousClicked;

        private void PreviousClick(object sender, RoutedEventArgs e)
        {
            if (this.PreviousClicked != null)
            {
                this.PreviousClicked(sender, e);
            }
        }

        public bool NextEnabled { get { return Context.NextEnabled; } }


        public event VoidEventHandler CommitComplete;

        private void NextClick(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        /// <summary>
        /// Does nothing when no CommitComplete handler is attached. Otherwise it first clears every
        /// export model's selectedLevels, so a level that is no longer checked is dropped, and then
        /// adds one LevelInfo for each checked row to the model whose Guid matches the row.
        /// </summary>
        public void Commit()
        {
            if (this.CommitComplete != null)
            {
                foreach (PublishingOptions.ExportModel model in Options.ExportModels)
                {
                    model.selectedLevels.Clear();
                }
                foreach (ViewModel.DialogLvData I in Context.LevelsList)
                {
                    if (I.IsChecked)
                    {
                        PublishingOptions.ExportModel selectedModel = Options.ExportModels.FirstOrDefault(cus => cus.model.Guid.ToString() == I.ModelGuid);
                        LevelInfo lvInfo = new LevelInfo();
                        lvInfo.Elevation = I.Elevation;
                        lvInfo.Name = I.Name;
                        lvInfo.Has3D = true;
                        lvInfo.ExternalID = I.ExternalID;
                        selectedModel.selectedLevels.Add(lvInfo);
                        
                    }
                }
                this.CommitComplete();

            }
        }


        #region ViewModel

        public class ViewModel : INotifyPropertyChanged
        {
            public PublishingOptions Options { get; set; }

            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            private bool _nextEnabled;

            /// <summary>
            /// Created when the ViewModel is constructed, so it captures that thread's
            /// SynchronizationContext. Post then runs the ReadyChanged callback there, even when
            /// NextEnabled is set from the pool thread.
            /// </summary>
            private System.ComponentModel.AsyncOperation _asyncOperation =
            System.ComponentModel.AsyncOperationManager.CreateOperation(null);
            public event EventHandler ReadyChanged;
            /// <summary>
            /// PropertyChanged is raised on the calling thread, while ReadyChanged is posted
            /// asynchronously to the captured context.
            /// </summary>
            public bool NextEnabled
            {
                get
                {
                    return _nextEnabled;
                }
                set
                {
                    if (_nextEnabled == value) return;
                    _nextEnabled = value;
                    OnPropertyChanged("NextEnabled");
                    // don't touch listboxes in background thread - marshal it to main thread
                    _asyncOperation.Post(delegate (Object state)
                    {
                        if (this.ReadyChanged != null)
                        {
                            this.ReadyChanged(null, null);
                        }
                    }, null);
                }
            }

            private ObservableCollection<DialogLvData> _LevelsList;

            public ObservableCollection<DialogLvData> LevelsList
            {
                get { return _LevelsList; }
                // Raises PropertyChanged on every assignment, including when the same collection
                // is assigned again.
                set
                {
                    _LevelsList = value;
                    OnPropertyChanged("LevelsList");
                }
            }

            /// <summary>
            /// One row of the level list. Only IsEnabled raises PropertyChanged; the other members
            /// are plain auto-properties.
            /// </summary>
            public class DialogLvData : INotifyPropertyChanged
            {

                private bool _IsEnabled;

                private void OnPropertyChanged(string propertyName)
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                }
                public event PropertyChangedEventHandler PropertyChanged;

                public string ExternalID { get; set; }
                public string Name { get; set; }
                public string WizardName { get; set; }

                public double Elevation { get; set; }

                public bool IsChecked { get; set; }

                public bool IsExisting { get; set; }
                public string SourceFile { get; set; }
                public string ModelGuid { get; set; }

                public bool IsEnabled
                {
                    get
                    {
                        return _IsEnabled;
                    }
                    set
                    {
                        _IsEnabled = value;
                        OnPropertyChanged("IsEnabled");
                    }
                }
            }

            /// <summary>
            /// For each row, counts the other rows that are checked or existing and lie within 0.2
            /// in elevation. Any such neighbour disables the row; otherwise the row is re-enabled
            /// unless it is an existing level, which stays disabled. Equals is reference equality
            /// here, so two separate rows at the same elevation still count each other. Example:
            /// checking a row at 3.000 disables an unchecked row at 3.150 (a gap of 0.15), while a
            /// row at 3.250 (a gap of 0.25) stays enabled. The context argument only gates the run.
            /// </summary>
            internal void UpdateEditableLevels(Object context)
            {
                double tolerance = 0.2;
                if (context != null)
                {
                    int idCount = 0;
                    foreach (ViewModel.DialogLvData checkLevel in LevelsList)
                    {
                        foreach (ViewModel.DialogLvData level in LevelsList)
                        {
                            if (level.IsChecked || level.IsExisting)
                            {
                                if (!(level.Equals(checkLevel)))
                                {
                                    if (Math.Abs(checkLevel.Elevation - level.Elevation) < tolerance)
                                    {
                                        idCount++;
                                    }
                                }
                            }
                        }

                        if (idCount > 0)
                        {
                            checkLevel.IsEnabled = false;
                        }
                        else if (!checkLevel.IsExisting)
                        {
                            checkLevel.IsEnabled = true;
                        }
                        idCount = 0;
                    }
                }
            }

            /// <summary>
            /// Runs on a pool thread. If the service call throws, the message is shown in a message
            /// box and the method returns with NextEnabled still false, so the page never becomes
            /// ready on that attempt.
            /// </summary>
            internal void UpdateSettings(Object odispatcher)
            {
                NextEnabled = false;
                // Starts as an empty array so the steps below run unchanged when the service
                // returns a null or empty level list.
                ViewLevel[] existingLevels = new ViewLevel[0];

                LevelMapping mapping;
                try
                {
                    mapping = Options.GetService().GetLevels(Options.BuildingID, null);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }

                if (mapping.Levels != null && mapping.Levels.Count > 0)
                {
                    existingLevels = mapping.Levels.ToArray();
                }

                var lz = existingLevels.ToList();
                // Drops levels with no elevation or a NaN elevation, because both loops below read
                // Elevation.Value.
                lz = lz.Where(x => x.Elevation.HasValue && !double.IsNaN(x.Elevation.Value)).ToList();
                existingLevels = lz.ToArray();

                ((System.Windows.Threading.Dispatcher)odispatcher).Invoke((System.Windows.Forms.MethodInvoker)(() =>
                {
                    // This block runs on the UI thread through the dispatcher passed from
                    // Activate. Invoke blocks until it finishes, so the sort below sees the
                    // appended rows.
                    double tolerance = 0.2;

                    foreach (ViewModel.DialogLvData checkLevel in LevelsList)
                    {
                        foreach (ViewLevel checkExisting in existingLevels)
                        {
                            if (Math.Abs(checkLevel.Elevation - checkExisting.Elevation.Value) < tolerance)
                            {
                                checkLevel.IsEnabled = false;
                            }
                        }
                    }


                    // Existing levels get no ModelGuid and are marked IsExisting.
                    // UpdateEditableLevels therefore keeps them disabled and counts them as
                    // blockers for nearby grid levels.
                    foreach (ViewLevel I in existingLevels)
                    {
                        ViewModel.DialogLvData emp = new ViewModel.DialogLvData();
                        emp.IsChecked = false;
                        emp.Elevation = I.Elevation.Value;
                        emp.Name = I.Name;
                        emp.WizardName = I.Name;
                        emp.SourceFile = "[Existing Level]";
                        emp.IsEnabled = false;
                        emp.IsExisting = true;
                        LevelsList.Add(emp);
                    }
                }));
                // Replaces the list with a copy sorted by elevation, ascending; for example, rows
                // at 6.0, -1.5 and 3.0 end up as -1.5, 3.0, 6.0.
                LevelsList = new ObservableCollection<DialogLvData>(LevelsList.OrderBy(x => x.Elevation).ToList());
                // Setting NextEnabled to true posts ReadyChanged, which the control forwards to
                // its own listeners.
                NextEnabled = true;
            }

            public class ListElement : INotifyPropertyChanged
            {
                private string _CalbedexLevelText;
                private string _NewLevelText;
                public int LevelElementID;
                public string Name;
                public double Elevation;
                
                public void OnPropertyChanged(string propertyName)
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                }
                public event PropertyChangedEventHandler PropertyChanged;
                public string CalbedexLevelText
                {
                    get
                    {
                        return _CalbedexLevelText;
                    }
                    set
                    {
                        if (_CalbedexLevelText != value)
                        {
                            _CalbedexLevelText = value;
                            OnPropertyChanged("CalbedexLevelText");
                        }
                    }
                }

                public string NewLevelText
                {
                    get
                    {
                        return _NewLevelText;
                    }
                    set
                    {
                        if (_NewLevelText != value)
                        {
                            _NewLevelText = value;
                            OnPropertyChanged("NewLevelText");
                        }
                    }
                }

                public string RevitLevel { get; set; }

                public List<CalbedexLevelElement> CalbedexLevelList { get; set; }

                public int CalbedexLevelIndex { get; set; }

                /// <summary>
                /// Visible only when the index is non-negative and the selected list entry has a
                /// null ExternalID; an index of -1 collapses it.
                /// </summary>
                public Visibility NewLevelNameVisibility
                {
                    get
                    {
                        if (CalbedexLevelIndex >= 0 && CalbedexLevelList[CalbedexLevelIndex].ExternalID == null)
                            return Visibility.Visible;
                        return Visibility.Collapsed;
                    }
                }

                public class CalbedexLevelElement
                {
                    public string Name { get; set; }
                    public string ExternalID;
                }
            }
        }
        #endregion

        /// <summary>
        /// Stores the combobox's index on the row's ListElement. Index 0 and -1 (no selection) both
        /// end up as 0, and only a positive index copies that entry's Name into the level text.
        /// Example: choosing index 2 sets the text to entry 2's Name, and clearing the selection
        /// resets the index to 0 without touching the text. Both notifications are raised by hand
        /// because the index property does not notify and the visibility is computed.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).CalbedexLevelIndex = ((System.Windows.Controls.ComboBox)sender).SelectedIndex;
            if (((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).CalbedexLevelIndex > 0)
            {
                ((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).CalbedexLevelText = ((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).CalbedexLevelList[((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).CalbedexLevelIndex].Name;
            }
            else
            {
                ((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).CalbedexLevelIndex = 0;
            }
            ((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).OnPropertyChanged("CalbedexLevelIndex");
            ((ViewModel.ListElement)((System.Windows.Controls.ComboBox)sender).DataContext).OnPropertyChanged("NewLevelNameVisibility");
        }

        private void OnChecked(object sender, RoutedEventArgs e)
        {
            // Queued on the dispatcher instead of run inline. The row passed in only has to be
            // non-null, because every row is re-evaluated.
            Dispatcher.BeginInvoke(new Action(() => Context.UpdateEditableLevels(((System.Windows.Controls.CheckBox)sender).DataContext)));
        }

        /// <summary>
        /// Searches all descendants in the active document for items that are not hidden and whose
        /// item type is "File". SkipPage and Activate match grid system names against the results.
        /// </summary>
        private ModelItemCollection GetModels()
        {
            Search OWSearch = new Search();
            OWSearch.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).EqualValue(VariantData.FromBoolean(false)));
            OWSearch.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemType).EqualValue(VariantData.FromDisplayString("File")));
            OWSearch.Selection.SelectAll();
            OWSearch.Locations = SearchLocations.Descendants;
            return OWSearch.FindAll(Application.ActiveDocument, false);
        }
    }
}
