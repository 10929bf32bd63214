using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.Portable.Debugging
{
	/// <summary>
	/// The source files that GDB knows for the debugged program, each with the full path that GDB
	/// resolved it to (or a note that it could not), filtered by the text typed above the list.
	/// Double-clicking a resolved file opens it.
	/// </summary>
	public class SourceFileListDialog : Window
	{
		class FileRow
		{
			public string File { get; set; }
			public string FullPath { get; set; }
		}

		readonly FileRow[] _Files;
		readonly ListView _List;

		public SourceFileListDialog(GdbCompletionHost session)
		{
			using (session.Session.TryAcquireSession(false))
				_Files = session.Session.QuerySourceFiles().Select(f => new FileRow { File = f.Key, FullPath = f.Value ?? "(not resolved)" }).OrderBy(f => f.File).ToArray();

			Title = $"Source files known to GDB ({_Files.Length})";
			Width = 800;
			Height = 600;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			var filter = new TextBox { Margin = new Thickness(0, 0, 0, 5) };
			filter.TextChanged += (s, e) => ApplyFilter(filter.Text);

			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "File", Width = 250, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(FileRow.File)) });
			view.Columns.Add(new GridViewColumn { Header = "Full path", Width = 500, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(FileRow.FullPath)) });
			_List = new ListView { View = view, ItemsSource = _Files };
			_List.MouseDoubleClick += (s, e) => OpenSelected();

			var close = new Button { Content = "Close", IsCancel = true, MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5, 0, 0) };

			var panel = new DockPanel { Margin = new Thickness(10) };
			DockPanel.SetDock(filter, Dock.Top);
			DockPanel.SetDock(close, Dock.Bottom);
			panel.Children.Add(filter);
			panel.Children.Add(close);
			panel.Children.Add(_List);
			Content = panel;
		}

		void ApplyFilter(string text)
		{
			_List.ItemsSource = string.IsNullOrEmpty(text) ? _Files : _Files.Where(f => f.File.IndexOf(text, System.StringComparison.InvariantCultureIgnoreCase) != -1 || f.FullPath.IndexOf(text, System.StringComparison.InvariantCultureIgnoreCase) != -1).ToArray();
		}

		void OpenSelected()
		{
			if (_List.SelectedItem is FileRow row && System.IO.File.Exists(row.FullPath))
				AppHost.ActionRunner.ActiveSession?.Open(row.FullPath, -1, -1, CsvOpenMode.OpenInEditor);
		}

		public void Run()
		{
			AppHost.ShowDialog(this);
		}
	}
}
