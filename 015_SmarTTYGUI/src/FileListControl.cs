/*
 * A ListBox that shows the Entries of the FileExplorer in its DataContext by name and turns clicks
 * and keys into file actions. A double click or Enter on a directory types a quoted cd command
 * into the explorer's terminal; on a file it raises FileActionRequested with Open, and the context
 * menu's Download raises it with Download.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ManagedLibSSH2.Terminal;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace SmarTTY.GUI
{
	/// <summary>
	/// The list of a FileExplorer (its DataContext): a double click opens a file in the editor or
	/// enters a directory, Enter does the same, and the context menu downloads a file.
	/// </summary>
	public class FileListControl : ListBox
	{
		public enum FileEvent
		{
			Open,
			Download,
		}

		public class FileEventArgs : EventArgs
		{
			public FileEvent Event;
			public string FullPath;
		}

		public event EventHandler<FileEventArgs> FileActionRequested;
		public event EventHandler FocusRequested;

		public FileListControl()
		{
			DisplayMemberPath = nameof(FileOrDirectoryInfo.Name);
			// The binding path is relative to the DataContext, so the list follows whichever
			// FileExplorer is set there.
			SetBinding(ItemsSourceProperty, nameof(FileExplorer.Entries));
			var download = new MenuItem { Header = "Download" };
			download.Click += (s, e) => Raise(FileEvent.Download);
			var refresh = new MenuItem { Header = "Refresh" };
			refresh.Click += (s, e) => (DataContext as FileExplorer)?.Refresh();
			ContextMenu = new ContextMenu { Items = { download, refresh } };
		}

		void Raise(FileEvent ev)
		{
			var entry = SelectedItem as FileOrDirectoryInfo;
			if (entry == null)
				return;
			// Directories react only to Open; Download on a directory does nothing.
			if (entry.IsDirectory)
			{
				if (ev == FileEvent.Open)
					(DataContext as FileExplorer)?.Terminal.ProcessBufferTypedCommand("cd " + ManagedLibSSH2.SSHSession.QuoteArgument(entry.FullPath));
				return;
			}
			FileActionRequested?.Invoke(this, new FileEventArgs { Event = ev, FullPath = entry.FullPath });
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			Raise(FileEvent.Open);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Key == Key.Return)
				Raise(FileEvent.Open);
		}

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			// Raised in the preview phase, before the list handles the press, for any mouse
			// button.
			FocusRequested?.Invoke(this, EventArgs.Empty);
		}
	}
}
