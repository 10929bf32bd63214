using System;
using System.Windows;
using Dravidor.GUI.WPF.FilesAndLists;
using ZalmeZa.Commands;

/// <summary>
/// The file-system accessor of path selectors whose paths live on another computer: their file and
/// folder dialogs browse that host over its pooled connection. Without a valid host the local
/// dialogs are shown.
/// </summary>
public class HostSettingsPersister : IFSAccessor
{
	public readonly RemoteHostSettings Host;

	public HostSettingsPersister(RemoteHostSettings host)
	{
		Host = host;
	}

	/// <summary>
	/// Makes the selectors under these resources browse the host; a null key stands for the
	/// default accessor that selectors look up.
	/// </summary>
	public static void ApplyToResources(ResourceDictionary resources, RemoteHostSettings host, string key)
	{
		resources[key ?? ModelTransformerKeys.DefaultFSAccessor] = new HostSettingsPersister(host);
	}

	public string BrowseFile(Dravidor.GUI.Portable.Services.FileBrowseRequest request)
	{
		if (!RemoteHostSettings.IsValid(Host))
			return LocalFSAccessor.Instance.BrowseFile(request);

		// A given file opens the dialog in its directory.
		string initialDir = request.InitialDir;
		if (!string.IsNullOrEmpty(request.InitialValue))
			initialDir = UnixPath.GetDirectoryName(request.InitialValue);
		return Browse(request.Title, initialDir, request.InitialValue, request.Filter, false);
	}

	public string BrowseFolder(FolderBrowseRequest request)
	{
		if (!RemoteHostSettings.IsValid(Host))
			return LocalFSAccessor.Instance.BrowseFolder(request);
		return Browse(request.Title, request.InitialValue, null, null, true);
	}

	string Browse(string title, string initialDir, string initialValue, string filter, bool selectFolder)
	{
		try
		{
			using (CommandRunner2 runner = AppHost.ActionRunner.Connections.Connect(Host, ConnectionMode.Default, null))
			{
				var dlg = new RemoteBrowseDialog(runner, title, initialDir, initialValue, filter, selectFolder);
				if (AppHost.ShowDialog(dlg) != true)
					return null;
				return dlg.SelectedPath;
			}
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex, true);
			return null;
		}
	}
}
