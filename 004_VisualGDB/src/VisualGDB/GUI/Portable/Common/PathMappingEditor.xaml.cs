using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using VisualGDBProjectHelpers;

namespace VisualGDB.GUI.Portable.Common
{
	/// <summary>
	/// Edits a project's custom source directory mappings (PathMappingPropertyPage), showing the
	/// toolchain's own mappings beside them read-only.
	/// </summary>
	public partial class PathMappingEditor : UserControl
	{
		readonly ObservableCollection<SourceDirMappingEntry> _Entries = new ObservableCollection<SourceDirMappingEntry>();

		public event SettingsChangedHandler SettingsChanged;

		public PathMappingEditor()
		{
			InitializeComponent();
			CustomGrid.ItemsSource = _Entries;
			_Entries.CollectionChanged += (s, e) => Grid_Changed(s, null);
		}

		public SourceDirMapping MappingFromToolchain
		{
			set => ToolchainGrid.ItemsSource = value?.Directories;
		}

		/// <summary>
		/// A copy of the edited mapping; rows without a local directory are left out.
		/// </summary>
		public SourceDirMapping Mapping
		{
			get
			{
				var result = new SourceDirMapping();
				result.Directories.AddRange(_Entries.Where(e => !string.IsNullOrEmpty(e.LocalDir)));
				return result;
			}
			set
			{
				_Entries.Clear();
				foreach (var e in value?.Directories ?? Enumerable.Empty<SourceDirMappingEntry>())
					_Entries.Add(e);
			}
		}

		void Grid_Changed(object sender, DataGridCellEditEndingEventArgs e) => SettingsChanged?.Invoke(this, EventArgs.Empty);
	}
}
