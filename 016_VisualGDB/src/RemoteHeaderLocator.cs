using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalleRio.CppEngine;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;
using IRemoteFileLocator = CppProjectEngine.Interfaces.IRemoteFileLocator;

/// <summary>
/// Finds the headers that code sense could not resolve in a remote project on its build machine:
/// each missing header is looked for under the remote side of the project's mapped include
/// directories (PathSegments.MapCodeSenseDirectories), and the ones found are offered per directory
/// (DiscoveredFiles). Repairing copies the selected headers into the local side of their
/// directories and asks for a reparse (BackgroundRepairCompleted).
/// </summary>
internal class RemoteHeaderLocator : IRemoteFileLocator
{
	readonly RemoteHostSettings _Host;
	readonly SourceDirMappingEntry[] _Mappings;
	readonly PathSegments _Context;
	readonly object _Lock = new object();
	string[] _MissingHeaders = new string[0];
	int _Generation;
	bool _Disposed;

	string _DiscoveryStatus;
	IntelliSenseSetupProgressObject _RepairStatus;
	DiscoveredRemoteFilesSummary _DiscoveredFiles;

	public RemoteHeaderLocator(RemoteHostSettings host, SourceDirMappingEntry[] mappings, PathSegments context)
	{
		_Host = host;
		_Mappings = mappings;
		_Context = context;
	}

	public event PropertyChangedEventHandler PropertyChanged;
	public event EventHandler<BackgroundRepairCompleteEventArgs> BackgroundRepairCompleted;

	public string DiscoveryStatus => _DiscoveryStatus;
	public IntelliSenseSetupProgressObject RepairStatus => _RepairStatus;
	public DiscoveredRemoteFilesSummary DiscoveredFiles => _DiscoveredFiles;

	/// <summary>
	/// No hint: what was found is shown through DiscoveredFiles.
	/// </summary>
	public RemoteFileLocatorHint Hint => null;

	/// <summary>
	/// The change is announced on the UI thread, where the header discovery bar binds to it.
	/// </summary>
	void SetProperty<T>(ref T field, T value, string name)
	{
		field = value;
		AppHost.BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
	}

	/// <summary>
	/// Starts a new search when the list differs from the last one; a search still running for an
	/// older list drops its result.
	/// </summary>
	public void SetMissingHeaderFileList(string[] missingHeaders)
	{
		missingHeaders = missingHeaders ?? new string[0];
		int generation;
		lock (_Lock)
		{
			if (_Disposed || missingHeaders.SequenceEqual(_MissingHeaders))
				return;
			_MissingHeaders = missingHeaders;
			generation = ++_Generation;
		}
		if (missingHeaders.Length == 0)
		{
			SetProperty(ref _DiscoveredFiles, null, nameof(DiscoveredFiles));
			return;
		}
		SetProperty(ref _DiscoveryStatus, "Looking for missing headers on " + _Host.HostName + "...", nameof(DiscoveryStatus));
		Task.Run(() => Search(missingHeaders, generation));
	}

	void Search(string[] headers, int generation)
	{
		string status = null;
		DiscoveredRemoteFilesSummary summary = null;
		try
		{
			var items = new List<DiscoveredHeaderContainer>();
			using (var runner = _Context.GetCommandRunner(_Host, true))
			{
				var remaining = new HashSet<string>(headers);
				foreach (var mapping in _Mappings)
				{
					var found = remaining.Where(h => runner.FileExists(CombineRemote(mapping.RemoteDir, h))).ToArray();
					if (found.Length == 0)
						continue;
					remaining.ExceptWith(found);
					items.Add(new RemoteDirectoryItem(mapping, found));
				}
			}
			int count = items.Sum(i => i.DiscoveredFiles.Length);
			if (count > 0)
				summary = new DiscoveredRemoteFilesSummary("Download", string.Format("{0} of {1} missing headers were found on {2}", count, headers.Length, _Host.HostName), items.ToArray());
		}
		catch (Exception ex)
		{
			status = "Failed to look for the missing headers on " + _Host.HostName + ": " + ex.Message;
			Diagnostics2.Log.Error(ex, "remote header search failed");
		}
		lock (_Lock)
		{
			if (_Disposed || generation != _Generation)
				return;
		}
		SetProperty(ref _DiscoveredFiles, summary, nameof(DiscoveredFiles));
		SetProperty(ref _DiscoveryStatus, status, nameof(DiscoveryStatus));
	}

	static string CombineRemote(string dir, string relativePath) => dir.TrimEnd('/') + "/" + relativePath.Replace('\\', '/').TrimStart('/');

	/// <summary>
	/// Copies the checked headers of the given items in the background (RepairStatus shows the
	/// progress and can cancel it); the headers that could not be copied are logged.
	/// </summary>
	public void RepairSelectedItems(DiscoveredHeaderContainer[] items)
	{
		var selected = (items ?? new DiscoveredHeaderContainer[0]).OfType<RemoteDirectoryItem>().ToArray();
		if (selected.Length == 0)
			return;
		var progress = new IntelliSenseSetupProgressObject();
		SetProperty(ref _RepairStatus, progress, nameof(RepairStatus));
		Task.Run(() =>
		{
			try
			{
				var files = selected.SelectMany(i => i.DiscoveredFiles.Select(f => new { i.Mapping, File = f })).ToArray();
				using (var runner = _Context.GetCommandRunner(_Host, false))
				{
					for (int i = 0; i < files.Length; i++)
					{
						progress.UpdateProgress("Downloading " + files[i].File + "...", (double)i / files.Length);
						string localPath = Path.Combine(files[i].Mapping.LocalDir, files[i].File.Replace('/', Path.DirectorySeparatorChar));
						Directory.CreateDirectory(Path.GetDirectoryName(localPath));
						if (!runner.TryDownloadFile(CombineRemote(files[i].Mapping.RemoteDir, files[i].File), localPath, out var error))
							Diagnostics2.Log.Info("Failed to download " + files[i].File + ": " + error);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to download the missing headers");
			}
			SetProperty(ref _RepairStatus, null, nameof(RepairStatus));
			lock (_Lock)
				_MissingHeaders = new string[0];
			AppHost.BeginInvoke(() => BackgroundRepairCompleted?.Invoke(this, new BackgroundRepairCompleteEventArgs { ReattachToProject = false }));
		});
	}

	public void Dispose()
	{
		lock (_Lock)
			_Disposed = true;
		_RepairStatus?.Cancel();
	}

	/// <summary>
	/// One mapped include directory and the missing headers found under its remote side.
	/// </summary>
	class RemoteDirectoryItem : DiscoveredHeaderContainer
	{
		public readonly SourceDirMappingEntry Mapping;

		public RemoteDirectoryItem(SourceDirMappingEntry mapping, string[] files)
		{
			Mapping = mapping;
			DiscoveredFiles = files;
		}

		public override string Name => Mapping.RemoteDir;
		public override string AlternateName => Mapping.LocalDir;
	}
}
