using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using VisualTTY;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace ManagedLibSSH2.Terminal
{
	/// <summary>
	/// The files beside a smart terminal: the entries of the directory its prompt shows, read
	/// again by Refresh.
	/// </summary>
	public class FileExplorer : INotifyPropertyChanged
	{
		readonly VirtualTerminalControl _Terminal;
		bool _IsVisible;
		string _CurrentDirectory, _Error;

		public ObservableCollection<FileOrDirectoryInfo> Entries { get; } = new ObservableCollection<FileOrDirectoryInfo>();
		public event PropertyChangedEventHandler PropertyChanged;

		public FileExplorer(VirtualTerminalControl terminal)
		{
			_Terminal = terminal;
		}

		public VirtualTerminalControl Terminal => _Terminal;

		public bool IsVisible
		{
			get => _IsVisible;
			set
			{
				_IsVisible = value;
				Raise(nameof(IsVisible));
				if (value)
					Refresh();
			}
		}

		public string CurrentDirectory
		{
			get => _CurrentDirectory;
			private set
			{
				_CurrentDirectory = value;
				Raise(nameof(CurrentDirectory));
			}
		}

		/// <summary>
		/// Why the last listing failed, or null.
		/// </summary>
		public string Error
		{
			get => _Error;
			private set
			{
				_Error = value;
				Raise(nameof(Error));
			}
		}

		void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		/// <summary>
		/// Lists the terminal's current directory in the background; the entries change on the
		/// thread that called this.
		/// </summary>
		public void Refresh()
		{
			string dir = _Terminal.TryGetCurrentDir();
			if (dir == null)
				return;
			CurrentDirectory = dir;
			var context = SynchronizationContext.Current;
			var analyzer = _Terminal.Session.ProvideAnalyzer();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				FileOrDirectoryInfo[] entries = null;
				string error = null;
				try
				{
					entries = analyzer.GetDirectoryEntries(dir, true);
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				SendOrPostCallback update = __ =>
				{
					Entries.Clear();
					foreach (var e in entries ?? new FileOrDirectoryInfo[0])
						Entries.Add(e);
					Error = error;
				};
				if (context != null)
					context.Post(update, null);
				else
					update(null);
			});
		}
	}
}
