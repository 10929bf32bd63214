using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using ZalmeZa.Commands;

/// <summary>
/// Copies the headers and libraries of a Linux machine (the directories under its sysroot root)
/// into the local sysroot directory, and records where they came from in SysrootInfo.xml.
/// </summary>
public partial class SysrootSynchronizationWindow : Window
{
	/// <summary>
	/// The directories, relative to the remote root, that a cross-compiler looks in.
	/// </summary>
	static readonly string[] SynchronizedDirectories = { "/lib", "/usr/include", "/usr/lib", "/usr/local/include", "/usr/local/lib" };

	readonly string _LocalSysroot;
	readonly RemoteHostSettings _Host;
	readonly string _RemoteRoot;

	SysrootSynchronizationWindow(string localSysroot, RemoteHostSettings host, string remoteRoot)
	{
		InitializeComponent();
		_LocalSysroot = localSysroot;
		_Host = host;
		_RemoteRoot = remoteRoot.TrimEnd('/');
		Source.Text = string.Format("Copying {0}:{1} to {2}", host, string.IsNullOrEmpty(_RemoteRoot) ? "/" : _RemoteRoot, localSysroot);
	}

	/// <summary>
	/// Shows the window; with startImmediately the copy begins as it opens, else on the Synchronize button.
	/// </summary>
	public static void Run(string localSysroot, RemoteHostSettings host, string remoteRoot, bool startImmediately)
	{
		var window = new SysrootSynchronizationWindow(localSysroot, host, remoteRoot);
		if (startImmediately)
			window.Loaded += (s, e) => window.Start();
		window.ShowDialog();
	}

	void Start_Click(object sender, RoutedEventArgs e) => Start();

	void Start()
	{
		StartButton.IsEnabled = false;
		Progress.Maximum = SynchronizedDirectories.Length;
		new Thread(Synchronize) { IsBackground = true }.Start();
	}

	void Report(string line, int done = -1) => Dispatcher.BeginInvoke(new Action(() =>
	{
		if (line != null)
			Log.Items.Add(line);
		if (done >= 0)
			Progress.Value = done;
	}));

	void Synchronize()
	{
		try
		{
			using (var runner = AppHost.ActionRunner.Connections.Connect(_Host, ConnectionMode.Generic, null))
			{
				var connection = (runner.target as FileSystemHost)?.Connection ?? throw new Exception(_Host + " is not an SSH host");
				var copier = new RemoteCopier(connection) { UseTarTransfer = true };
				copier.Log += (s, message) => Report(message);
				string infoFile = Path.Combine(_LocalSysroot, "SysrootInfo.xml");
				// The record is written only after a complete pass.
				if (File.Exists(infoFile))
					File.Delete(infoFile);
				for (int i = 0; i < SynchronizedDirectories.Length; i++)
				{
					string dir = SynchronizedDirectories[i];
					Report(dir, i);
					if (!runner.DirectoryExists(_RemoteRoot + dir))
						continue;
					string local = Path.Combine(_LocalSysroot, dir.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
					Directory.CreateDirectory(local);
					copier.Download(_RemoteRoot + dir, local);
				}
				using (var fs = File.Create(infoFile))
					new XmlSerializer(typeof(SysrootInfo)).Serialize(fs, new SysrootInfo { UpdateTime = DateTime.Now, HostNameOfOrigin = _Host.HostName });
			}
			Report("Done updating sysroot", SynchronizedDirectories.Length);
		}
		catch (Exception ex)
		{
			Report(ex.Message);
		}
		Dispatcher.BeginInvoke(new Action(() => StartButton.IsEnabled = true));
	}
}
