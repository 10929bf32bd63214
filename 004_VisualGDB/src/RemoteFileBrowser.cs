using System;
using System.ComponentModel;

/// <summary>
/// A Windows Forms component that lets the user pick a file on the computer behind a shell: the
/// owner hands the shell in through ResolveSource, and SelectFile shows the remote browse dialog
/// at InitialPath, listing the files that Filter lets through.
/// </summary>
public class RemoteFileBrowser : Component
{
	public RemoteFileBrowser(IContainer container)
	{
		container?.Add(this);
	}

	/// <summary>
	/// The dialog's title; null gives "Select a file".
	/// </summary>
	public string Description { get; set; }

	public string InitialPath { get; set; }

	/// <summary>
	/// As in a file dialog ("Text files|*.txt|All files|*.*"); null lists every file.
	/// </summary>
	public string Filter { get; set; }

	/// <summary>
	/// Runs one command on the remote computer and hands back its output (the directory listings).
	/// </summary>
	public event NameResolver ResolveSource;

	/// <summary>
	/// The full path of the chosen file; null when the user cancelled.
	/// </summary>
	public string SelectFile()
	{
		var shell = ResolveSource ?? throw new InvalidOperationException("No remote shell to list the files through");
		var dialog = new RemoteBrowseDialog(shell, null, Description ?? "Select a file", InitialPath, null, Filter, false);
		return dialog.ShowDialog() == true ? dialog.SelectedPath : null;
	}
}
