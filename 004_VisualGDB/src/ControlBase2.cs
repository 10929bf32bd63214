using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa.Commands;

/// <summary>
/// Base of the path selectors (FileSelector): the derived control names the text box that holds
/// the path. A path may be written relative to RootFolder and with $(Name) build variables; a
/// browse starts from the full path and gives the chosen one back in the same form.
/// </summary>
public abstract class ControlBase2 : UserControl
{
	protected abstract Control EditorControl { get; }

	public abstract string FilePath { get; set; }

	[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public override string Text
	{
		get => FilePath;
		set => FilePath = value;
	}

	bool checkFileExistence = true;

	/// <summary>
	/// Shows the path in red while no file or directory stands at it (turned off for paths on
	/// another computer).
	/// </summary>
	[DefaultValue(true)]
	public bool CheckFileExistence
	{
		get => checkFileExistence;
		set
		{
			checkFileExistence = value;
			UpdateExistenceColor();
		}
	}

	/// <summary>
	/// The directory that relative paths start from; null: paths are taken as they are.
	/// </summary>
	[DefaultValue(null)]
	public string RootFolder { get; set; }

	/// <summary>
	/// The build variables that may stand in the path as $(Name); null: none.
	/// </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public BuildEnvironment Variables { get; set; }

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		EditorControl.TextChanged += (s, a) => UpdateExistenceColor();
		UpdateExistenceColor();
	}

	void UpdateExistenceColor()
	{
		Control editor = EditorControl;
		if (editor == null)
			return;
		string path = FullPath(FilePath);
		bool missing = checkFileExistence && !string.IsNullOrEmpty(path) && !File.Exists(path) && !Directory.Exists(path);
		editor.ForeColor = missing ? Color.Red : SystemColors.WindowText;
	}

	string FullPath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		if (Variables != null)
			path = Variables.ExpandVariables(path);
		try
		{
			if (!string.IsNullOrEmpty(RootFolder) && !Path.IsPathRooted(path))
				path = Path.Combine(RootFolder, path);
		}
		catch (ArgumentException)
		{
		}
		return path;
	}

	/// <summary>
	/// Turns the path into the full one that a dialog can start from, and gives the variables
	/// that it was expanded with for CompleteBrowse.
	/// </summary>
	protected BuildEnvironment BeginBrowse(ref string path)
	{
		path = FullPath(path);
		return Variables;
	}

	/// <summary>
	/// Writes a chosen full path back in the selector's form: relative to RootFolder when it lies
	/// below it, else with the longest variable value at its start replaced by $(Name).
	/// </summary>
	protected void CompleteBrowse(BuildEnvironment variables, ref string path)
	{
		if (string.IsNullOrEmpty(path))
			return;
		if (!string.IsNullOrEmpty(RootFolder))
		{
			string root = RootFolder.TrimEnd('\\', '/') + "\\";
			if (path.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
			{
				path = path.Substring(root.Length);
				return;
			}
		}

		string chosen = path;
		var match = variables?.BuiltinSubstitutionVariables?
			.Where(v => !string.IsNullOrEmpty(v.Value) && chosen.StartsWith(v.Value, StringComparison.InvariantCultureIgnoreCase))
			.OrderByDescending(v => v.Value.Length)
			.FirstOrDefault();
		if (match?.Key != null)
			path = "$(" + match.Value.Key + ")" + path.Substring(match.Value.Value.Length);
	}

	/// <summary>
	/// The computer that a browse lists: the one that the selector was given (after the
	/// RemoteHostSelecting handlers); null or one without a host name lists this computer.
	/// </summary>
	protected virtual RemoteHostSettings ResolveRemoteHost(RemoteHostSettings host)
	{
		return RemoteHostSettings.IsValid(host) ? host : null;
	}
}
