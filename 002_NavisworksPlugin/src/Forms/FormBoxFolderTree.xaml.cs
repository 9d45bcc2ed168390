/*
 * Shows a flat list of Box folders as a nested tree and lets the user choose one they can write
 * to. The constructor creates a ViewModel, whose Create groups the folders by ParentID and nests
 * them recursively, starting from folders with a null ParentID. Selecting an item sets
 * SelectedFolderItem only when that folder has write permission. A button click, or
 * double-clicking the item that is already selected, closes the window; the caller then reads
 * SelectedFolderItem or GetSelectedFolderPath.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NavisworksPlugin.Box;
using static NavisworksPlugin.Wizard.BoxUpload;

namespace NavisworksPlugin.Forms
{
	/// <summary>
	/// Interaction logic for FormBoxFolderTree.xaml
	/// </summary>
	public partial class FormBoxFolderTree
	{
		public IEnumerable<TreeViewItem> Collection { get; set; }

		public BoxCADFolder SelectedFolderItem { get; set; }

		private IEnumerable<BoxCADFolder> Folders { get; set; }

		public FormBoxFolderTree(List<BoxCADFolder> folders)
		{
			InitializeComponent();

			Context = new ViewModel();

			// Kept beside the tree so that GetSelectedFolderPath can pass the full flat list to
			// FolderPathHelper.
			Folders = folders;
			Context.Create(folders);
		}

		public ViewModel Context
		{
			get => (ViewModel) DataContext;
			set => DataContext = value;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public class ViewModel : INotifyPropertyChanged
		{
			private ObservableCollection<ListElement> _List;
			public event PropertyChangedEventHandler PropertyChanged;

			public void OnPropertyChanged(string propertyName)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}

			public ObservableCollection<ListElement> List
			{
				get => _List;
				set
				{
					_List = value;
					OnPropertyChanged("List");
				}
			}

			public void Create(List<BoxCADFolder> folders)
			{
				// Example: A (ID 1, ParentID null) and B (ID 2, ParentID 1) give a root list [A],
				// A.Children = [B], and B.Children empty.
				var foldersByParentID = folders.ToLookup(f => f.ParentID);

				List = CreateFoldersRecursive(foldersByParentID, null);
			}

			private ObservableCollection<ListElement> CreateFoldersRecursive(ILookup<int?, BoxCADFolder> foldersByParentID, int? parentID)
			{
				// An ILookup returns an empty sequence for a key it lacks, so leaf folders get an
				// empty Children collection rather than null.
				var foldersToCreate = foldersByParentID[parentID];
				var list = new ObservableCollection<ListElement>();

				foreach (var itemFolder in foldersToCreate)
				{
					list.Add(new ListElement()
					{
						Name = itemFolder.Name,
						Selectable = itemFolder.HasWritePermission,
						Folder = itemFolder,
						Children = CreateFoldersRecursive(foldersByParentID, itemFolder.ID)
					});
				}

				return list;
			}

			public class ListElement : INotifyPropertyChanged
			{
				public BoxCADFolder Folder;
				private ObservableCollection<ListElement> _Children;
				public event PropertyChangedEventHandler PropertyChanged;

				public void OnPropertyChanged(string propertyName)
				{
					if (PropertyChanged != null)
					{
						PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
					}
				}

				public string _Name { get; set; }

				public string Name
				{
					get { return _Name; }
					set
					{
						if (_Name != value)
						{
							_Name = value;
							OnPropertyChanged("Name");
						}
					}
				}

				public bool _Selectable { get; set; }

				public bool Selectable
				{
					get { return _Selectable; }
					set
					{
						if (_Selectable != value)
						{
							_Selectable = value;
							OnPropertyChanged("Selectable");
							OnPropertyChanged("StackPanelOpacity");
						}
					}
				}

				public bool _IsSelected { get; set; }

				/// <summary>
				/// Greys out non-writable folders; the Selectable setter raises a change for this
				/// derived property too.
				/// </summary>
				public double StackPanelOpacity => Selectable ? 1 : 0.5;

				public bool IsSelected
				{
					get { return _IsSelected; }
					set
					{
						if (_IsSelected != value)
						{
							// A non-writable item stays unselected, yet the change is still
							// raised, so a bound control is told to read the value back as false.
							_IsSelected = value && Selectable;
							OnPropertyChanged("IsSelected");
						}
					}
				}

				public ObservableCollection<ListElement> Children
				{
					get => _Children;
					set
					{
						_Children = value;
						OnPropertyChanged("Children");
					}
				}

				/// <summary>
				/// Defaults to true so the whole tree opens expanded; it raises no change
				/// notification.
				/// </summary>
				public bool IsExpanded { get; set; } = true;
			}
		}

		private void TreeView1_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// Anything that is not a writable folder clears the selection, so SelectedFolderItem
			// is either null or a folder with write permission.
			var folder = (e.NewValue as ViewModel.ListElement)?.Folder;
			if (folder != null && folder.HasWritePermission)
			{
				SelectedFolderItem = folder;
			}
			else
			{
				SelectedFolderItem = null;
			}
		}

		public string GetSelectedFolderPath()
		{
			if (SelectedFolderItem == null)
			{
				return null;
			}

			// Passes the selected folder and the full list captured in the constructor to
			// FolderPathHelper.
			return FolderPathHelper.GetFolderPath(SelectedFolderItem, Folders);
		}

		private void OnItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.Source is TreeViewItem item && item.IsSelected)
			{
				var folder = (item.DataContext as ViewModel.ListElement)?.Folder;
				// Reference comparison. A non-writable folder leaves SelectedFolderItem null, so
				// double-clicking it never closes the window.
				if (folder == SelectedFolderItem)
				{
					// the user clicked on an already selected item.
					// count this as an 'ok'
					Close();
				}
			}
		}
	}
}
