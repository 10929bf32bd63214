using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The remote directories that a project's code sense has listed through its remote file system
/// accessor. Every refresh period (and whenever the accessor reports a change) the listed
/// directories are listed again; when a listing differs, RefreshRequested tells the project to
/// drop what its engine knows of the remote files. Work on the remote side runs one task at a
/// time, in the order it was scheduled.
/// </summary>
public class RemoteFileSystemCache : IDisposable
{
	/// <summary>
	/// A directory listing and when it was read.
	/// </summary>
	public class CachedDirectory
	{
		public SourceBundle Contents;
		public DateTime LastUpdateTime;
	}

	public readonly IToolchainProvider2 Accessor;

	/// <summary>
	/// The remote root that the engine reads the project's files under (the accessor's name, which
	/// ProjectCodeSense.IsInProjectDirectory compares paths with).
	/// </summary>
	public string ProjectStorage => Accessor.DisplayName;
	readonly Dictionary<string, CachedDirectory> _Directories = new Dictionary<string, CachedDirectory>();
	readonly object _TaskLock = new object();
	Task _LastTask = Task.FromResult(0);
	Timer _RefreshTimer;

	/// <summary>
	/// A refresh found a directory whose contents changed.
	/// </summary>
	public event Action RefreshRequested;

	/// <summary>
	/// A directory listing was read or read again.
	/// </summary>
	public event EventHandler CachedDirectoriesUpdated;

	/// <summary>
	/// How many times directories were listed, and when that last happened (DateTime.MinValue
	/// before the first time).
	/// </summary>
	public int UpdateCount { get; private set; }
	public DateTime TotalUpdateTime { get; private set; } = DateTime.MinValue;

	/// <summary>
	/// refreshPeriod is in milliseconds; 0 or less turns the periodic refresh off.
	/// </summary>
	public RemoteFileSystemCache(IToolchainProvider2 accessor, int refreshPeriod)
	{
		Accessor = accessor;
		Accessor.Changed += OnAccessorChanged;
		if (refreshPeriod > 0)
			_RefreshTimer = new Timer(_ => ScheduleTask(Refresh), null, refreshPeriod, refreshPeriod);
	}

	public CachedDirectory[] CachedDirectories
	{
		get
		{
			lock (_Directories)
				return _Directories.Values.ToArray();
		}
	}

	void OnAccessorChanged(object sender, ProgressArgs e) => ScheduleTask(Refresh);

	/// <summary>
	/// Queues the task behind the ones scheduled before it. An exception it throws is logged.
	/// </summary>
	public void ScheduleTask(Action task)
	{
		lock (_TaskLock)
			_LastTask = _LastTask.ContinueWith(_ =>
			{
				try
				{
					task();
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "while running a remote file system task");
				}
			}, TaskScheduler.Default);
	}

	/// <summary>
	/// The last write time of a remote file, from the listing of its directory (listed now if it
	/// was not yet); a file that the listing lacks gets the time File.GetLastWriteTime gives a
	/// missing file.
	/// </summary>
	public DateTime GetLastWriteTime(string path)
	{
		int slash = path.LastIndexOf('/');
		string directory = slash < 0 ? "" : path.Substring(0, slash);
		string name = path.Substring(slash + 1);
		CachedDirectory cached;
		lock (_Directories)
			_Directories.TryGetValue(directory, out cached);
		if (cached == null)
			cached = Update(new[] { directory }).FirstOrDefault(d => d.Contents.Label == directory);

		foreach (var entry in cached?.Contents.Entries ?? new IncludeEntry[0])
			if (entry.Name == name && !entry.IsDirectory)
				return DateTime.FromFileTime((long)entry.LastWriteTime);
		return DateTime.FromFileTime(0);
	}

	void Refresh()
	{
		string[] directories;
		lock (_Directories)
			directories = _Directories.Keys.ToArray();
		if (directories.Length > 0)
			Update(directories);
	}

	/// <summary>
	/// Lists the directories and stores the listings; raises RefreshRequested when a listing held
	/// before has changed.
	/// </summary>
	List<CachedDirectory> Update(string[] directories)
	{
		SourceBundle[] listings = Accessor.ResolveArtifacts(directories) ?? new SourceBundle[0];
		var result = new List<CachedDirectory>();
		bool changed = false;
		DateTime now = DateTime.Now;
		lock (_Directories)
		{
			foreach (var listing in listings)
			{
				if (listing.Label == null)
					continue;
				CachedDirectory cached;
				if (!_Directories.TryGetValue(listing.Label, out cached))
					_Directories[listing.Label] = cached = new CachedDirectory();
				else if (!SameEntries(cached.Contents.Entries, listing.Entries))
					changed = true;
				cached.Contents = listing;
				cached.LastUpdateTime = now;
				result.Add(cached);
			}

			UpdateCount++;
			TotalUpdateTime = now;
		}

		CachedDirectoriesUpdated?.Invoke(this, EventArgs.Empty);
		if (changed)
			RefreshRequested?.Invoke();
		return result;
	}

	static bool SameEntries(IncludeEntry[] a, IncludeEntry[] b)
	{
		if (a == null || b == null)
			return a == b;
		return a.Length == b.Length && a.Zip(b, (x, y) => x.Name == y.Name && x.IsDirectory == y.IsDirectory && x.Size == y.Size && x.LastWriteTime == y.LastWriteTime).All(same => same);
	}

	/// <summary>
	/// Stops the refreshes and waits for the scheduled tasks, so that none runs after this returns.
	/// </summary>
	public void Dispose()
	{
		Accessor.Changed -= OnAccessorChanged;
		_RefreshTimer?.Dispose();
		_RefreshTimer = null;
		Task last;
		lock (_TaskLock)
			last = _LastTask;
		last.Wait();
	}
}
