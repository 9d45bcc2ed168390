/*
 * Hosts a step-by-step publish wizard whose pages are stacked in one grid, each wrapped in a Grid
 * whose Visibility is bound one-way to a flag on the nested ViewModel. Changing SelectedIndex
 * makes the ViewModel clear every flag and set only the one for that index, so one page shows when
 * the index is in range. Pages finish through CommitComplete or PublishClicked, which moves
 * forward past pages that ask to be skipped. Readiness changes from pages or from the ViewModel
 * are funneled into ValuesChanged, and all pages share one PublishingOptions instance.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using System.Windows.Controls;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ToolBar = System.Windows.Controls.ToolBar;
using System.Windows.Shapes;
using System.Windows.Media.Effects;

using NavisworksPlugin.CADService;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// Interaction logic for PublishWindow.xaml
    /// </summary>
    /// 

    public partial class PublishWindow : UserControl
    {
        private static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(PublishWindow), new PropertyMetadata()); 

        /// <summary>
        /// The order here must match the index cases in ViewModel.UpdateDisplayVariables, since one
        /// index selects both the page object and its visibility flag.
        /// </summary>
        internal IPage[] Pages;

        /// <summary>
        /// One instance is handed to every page in the constructor, so choices made on one page are
        /// seen by the others and through Options.
        /// </summary>
        private PublishingOptions po = new PublishingOptions();

        private string bimEndpoint;

        public event EventHandler CommitComplete;


        public event EventHandler ValuesChanged;

        /// <summary>
        /// The view model is created before the pages so the grid bindings and the DisplayUpdated
        /// subscription have a ViewModel to use. Its constructor already runs
        /// UpdateDisplayVariables with index 0, making the first page visible before DisplayUpdated
        /// has a listener. In design mode none of this runs and Pages stays null.
        /// </summary>
        public PublishWindow(bool isPointCloudExport) {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this)) {
                this.DataContext = new ViewModel(isPointCloudExport);
                if (isPointCloudExport)
                {
                    InitializePCExportPages();
                }
                else
                {
                    InitializeExportPages();
                }
                if (ValuesChanged != null)
                    ValuesChanged(null, null);
                Context.DisplayUpdated += DisplayUpdated;

                // This loop runs after the chosen Init method has filled Pages.
                foreach (IPage p in Pages)
                    p.Options = po;
            }
        }

        /// <summary>
        /// Builds two steps: index 0 is the point-cloud building page and index 1 the confirm page.
        /// </summary>
        private void InitializePCExportPages()
        {
            var page1 = new BuildingSelectionPC();
            var page2 = new ConfirmStart();

            page1.ReadyChanged += ReadyChanged;
            page1.CommitComplete += OnCommitComplete;
            page2.Loaded += ConfirmStart_Loaded;
            page2.PublishClicked += OnCommitComplete;

            Grid grid1 = new Grid() { Margin = new Thickness(0, 0, 0, 0) };
            // The path is resolved against the inherited DataContext, the ViewModel, and the
            // converter turns the bool flag into a Visibility.
            var binding1 = new Binding { Path = new PropertyPath("BuildingSelectionPCVisible", new object[] { }), Converter = new Forms.Converters.BoolToVisibilityConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            grid1.SetBinding(UIElement.VisibilityProperty, binding1);
            grid1.Children.Add(page1);
            PWindowGrid.Children.Add(grid1);

            Grid grid2 = new Grid() { Margin = new Thickness(0, 0, 0, 0) };
            var binding2 = new Binding { Path = new PropertyPath("ConfirmStartVisible", new object[] { }), Converter = new Forms.Converters.BoolToVisibilityConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            grid2.SetBinding(UIElement.VisibilityProperty, binding2);
            grid2.Children.Add(page2);
            PWindowGrid.Children.Add(grid2);
            Pages = new IPage[] { page1, page2};
        }

        /// <summary>
        /// Builds four steps mapped to indexes 0 to 3: building, level, upload and confirm. The
        /// first three advance on CommitComplete and the last on PublishClicked.
        /// </summary>
        private void InitializeExportPages()
        {
            var page1 = new BuildingSelection();
            var page2 = new LevelSelection();
            var page3 = new BoxUpload();
            var page4 = new ConfirmStart();

            page1.ReadyChanged += ReadyChanged;
            page1.CommitComplete += OnCommitComplete;
            page2.ReadyChanged += ReadyChanged;
            page2.CommitComplete += OnCommitComplete;
            page3.ReadyChanged += ReadyChanged;
            page3.CommitComplete += OnCommitComplete;
            page4.Loaded += ConfirmStart_Loaded;
            page4.PublishClicked += OnCommitComplete;

            Grid grid1 = new Grid() { Margin = new Thickness(0, 0, 0, 0) };
            var binding1 = new Binding { Path = new PropertyPath("BuildingSelectionVisible", new object[] { }), Converter = new Forms.Converters.BoolToVisibilityConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            grid1.SetBinding(UIElement.VisibilityProperty, binding1);
            grid1.Children.Add(page1);
            PWindowGrid.Children.Add(grid1);

            Grid grid2 = new Grid() { Margin = new Thickness(0, 0, 0, 0) };
            var binding2 = new Binding { Path = new PropertyPath("LevelSelectionVisible", new object[] { }), Converter = new Forms.Converters.BoolToVisibilityConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            grid2.SetBinding(UIElement.VisibilityProperty, binding2);
            grid2.Children.Add(page2);
            PWindowGrid.Children.Add(grid2);

            Grid grid3 = new Grid() { Margin = new Thickness(0, 0, 0, 0) };
            var binding3 = new Binding { Path = new PropertyPath("BoxUploadVisible", new object[] { }), Converter = new Forms.Converters.BoolToVisibilityConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            grid3.SetBinding(UIElement.VisibilityProperty, binding3);
            grid3.Children.Add(page3);
            PWindowGrid.Children.Add(grid3);

            Grid grid4 = new Grid() { Margin = new Thickness(0, 0, 0, 0) };
            var binding4 = new Binding { Path = new PropertyPath("ConfirmStartVisible", new object[] { }), Converter = new Forms.Converters.BoolToVisibilityConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            grid4.SetBinding(UIElement.VisibilityProperty, binding4);
            grid4.Children.Add(page4);
            PWindowGrid.Children.Add(grid4);
            Pages = new IPage[] { page1, page2, page3, page4 };
        }

        /// <summary>
        /// Any recomputation of the page flags ends here and is re-raised as ValuesChanged through
        /// ReadyChanged.
        /// </summary>
        private void DisplayUpdated(object a, object b) {
            ReadyChanged(null, null);
        }

        /// <summary>
        /// Asks the current page to commit; a page reports success through its completion event,
        /// which OnCommitComplete handles to move on.
        /// </summary>
        public void Commit() {
            if (SelectedIndex >= 0)
                Pages[SelectedIndex].Commit();
        }

        /// <summary>
        /// Steps back exactly one index without checking SkipPage; PreviousPage is the variant that
        /// skips pages and stops at 0.
        /// </summary>
        public void PrevClick() {
            SelectedIndex--;
        }

        public bool PrevEnabled {
            get {
                return SelectedIndex > 0;
            }
        }

        /// <summary>
        /// False with a negative index; otherwise the current page decides.
        /// </summary>
        public bool NextEnabled {
            get {
                if (SelectedIndex < 0)
                    return false;
                return Pages[SelectedIndex].NextEnabled;
            }
        }

        public string Title {
            get {
                if (SelectedIndex < 0)
                    return "Undefined";
                else
                    return Pages[SelectedIndex].Title;
            }
        }

        public PublishingOptions Options {
            get {
                return po;
            }
        }

        public ViewModel Context {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }
        
        /// <summary>
        /// Backed by the ViewModel rather than a local field, so setting it also updates the page
        /// visibility flags; writing the current value does nothing.
        /// </summary>
        public int SelectedIndex {
            get { return Context.SelectedIndex; }
            set { Context.SelectedIndex = value; }
        }

        public void SetBindingConfiguration(string bimEndpoint) {
            #pragma warning disable 219
            this.bimEndpoint = bimEndpoint;
            #pragma warning restore 219
        }

        /// <summary>
        /// Moves back to the nearest earlier page not marked SkipPage, never below 0, and page 0 is
        /// taken even if it asks to be skipped. Example with four pages at index 3 where page 2
        /// skips: sel starts at 2, drops to 1, and 1 is selected.
        /// </summary>
        public void PreviousPage() {
            int sel = Math.Max(0, SelectedIndex - 1);
            while (sel > 0 && Pages[sel].SkipPage)
                sel--;
            SelectedIndex = sel;
        }

        /// <summary>
        /// Moves forward to the next page that does not ask to be skipped. Example at index 0 where
        /// page 1 skips: sel goes to 1, then 2, and index 2 is selected. If every later page skips,
        /// sel reaches Pages.Length and the index stays as it was; CommitComplete is still raised
        /// and the current page is activated again.
        /// </summary>
        void OnCommitComplete() {
            int sel = SelectedIndex + 1;
            while (sel < Pages.Length && Pages[sel].SkipPage)
                sel++;
            if (sel < Pages.Length)
                SelectedIndex = sel;
            
            // Raised after the index change, so listeners already see the new page.
            if (CommitComplete != null)
                CommitComplete(null, null);
            
            // Activate runs on the newly shown page only after listeners have been told.
            if (SelectedIndex >= 0)
                Pages[SelectedIndex].Activate();
        }

        void ReadyChanged(object sender, EventArgs e) {
            if (ValuesChanged != null)
                ValuesChanged(null, null);
        }

        /// <summary>
        /// True only while the current page is the confirm page, which is the last entry in both
        /// page lists.
        /// </summary>
        public bool ExportEnabled
        {
            get
            {
                return (Pages[SelectedIndex]) is ConfirmStart;
            }
        }

        public bool CancelEnabled
        {
            get
            {
                return true;
            }
        }

        private void ConfirmStart_Loaded(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Holds the wizard index and one visibility flag per page type. The flag setters raise
        /// PropertyChanged only on a real change, so the bound grids are refreshed only when their
        /// page actually appears or disappears.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged {
            /// <summary>
            /// Raised after each recomputation of the flags; the window relays it as ValuesChanged.
            /// </summary>
            public event EventHandler DisplayUpdated;
            private void OnPropertyChanged(string propertyName) {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            private bool _nextReady = false;
            private bool _buildingSelectionVisible;
            private bool _buildingSelectionPCVisible;
            private bool _levelSelectionVisible;
            private bool _boxUploadVisible;
            private bool _confirmStartVisible;
            private int _selectedIndex;
            /// <summary>
            /// Fixed at construction; it chooses which index-to-page table UpdateDisplayVariables
            /// uses.
            /// </summary>
            private readonly bool _isPointCloudExport;

            public event PropertyChangedEventHandler PropertyChanged;

            public ViewModel(bool isPointCloudExport)
            {
                _isPointCloudExport = isPointCloudExport;
                UpdateDisplayVariables();
            }

            public bool NextReady
            {
                get { return _nextReady; }
                set
                {
                    if (_nextReady == value)
                    {
                        return;
                    }
                    
                    _nextReady = value;
                    OnPropertyChanged("NextReady");
                }
            }

            public bool BuildingSelectionVisible
            {
                get { return _buildingSelectionVisible; }
                set
                {
                    if (_buildingSelectionVisible == value)
                        return; _buildingSelectionVisible = value; 
                    OnPropertyChanged("BuildingSelectionVisible");
                }
            }

            public bool LevelSelectionVisible
            {
                get { return _levelSelectionVisible; }
                set
                {
                    if (_levelSelectionVisible == value)
                        return; _levelSelectionVisible = value; 
                    OnPropertyChanged("LevelSelectionVisible");
                }
            }

            public bool BoxUploadVisible
            {
                get { return _boxUploadVisible; }
                set
                {
                    if (_boxUploadVisible == value)
                        return; _boxUploadVisible = value; 
                    OnPropertyChanged("BoxUploadVisible");
                }
            }

            public bool ConfirmStartVisible
            {
                get { return _confirmStartVisible; }
                set
                {
                    if (_confirmStartVisible == value)
                        return; _confirmStartVisible = value; 
                    OnPropertyChanged("ConfirmStartVisible");
                }
            }

            public bool BuildingSelectionPCVisible
            {
                get { return _buildingSelectionPCVisible; }
                set
                {
                    if (_buildingSelectionPCVisible == value)
                        return; _buildingSelectionPCVisible = value; 
                    OnPropertyChanged("BuildingSelectionPCVisible");
                }
            }

            /// <summary>
            /// PropertyChanged for SelectedIndex is raised before the flags are recomputed, so a
            /// listener reacting to it still sees the old page's flag set.
            /// </summary>
            public int SelectedIndex
            {
                get { return _selectedIndex; }
                set
                {
                    if (_selectedIndex == value)
                        return; _selectedIndex = value; 
                    OnPropertyChanged("SelectedIndex");

                    UpdateDisplayVariables();
                }
            }

            /// <summary>
            /// Clears all five flags, then sets the one for the current index. For a point-cloud
            /// export index 1 shows ConfirmStartVisible, while a normal export needs index 3 for
            /// the same page. An index outside the table, such as -1, leaves every page hidden.
            /// </summary>
            private void UpdateDisplayVariables() {
                BuildingSelectionVisible = false; ConfirmStartVisible = false; LevelSelectionVisible = false; BoxUploadVisible = false; BuildingSelectionPCVisible = false;
                if (_isPointCloudExport)
                {
                    switch (SelectedIndex) {
                        case 0: BuildingSelectionPCVisible = true; break;
                        case 1: ConfirmStartVisible = true; break;
                    }
                }
                else
                {
                    switch (SelectedIndex) {
                        case 0: BuildingSelectionVisible = true; break;
                        case 1: LevelSelectionVisible = true; break;
                        case 2: BoxUploadVisible = true; break;
                        case 3: ConfirmStartVisible = true; break;
                    }
                }
                if (DisplayUpdated != null)
                    DisplayUpdated(this, null);
            }
        }
    }
}
