using System.IO;
using System.Windows.Forms;
using Dravidor.GUI.Portable.Services;

/// <summary>
/// Asks which built file to debug when the build subsystem cannot tell
/// (EnvironmentService.ResolveDebugTarget): a file dialog that starts in the build directory, or
/// where the file chosen before is, on this computer or (with a runner) on the build machine.
/// After OK, SelectedFile is the chosen file and CurrentDir the folder it is in.
/// </summary>
internal class ChooserForm
{
	readonly string _Title;
	readonly bool _StartAtSelectedFile;
	readonly CommandRunner2 _Runner;
	readonly string _RootDirectory;

	public ChooserForm(string title, bool startAtSelectedFile, CommandRunner2 runner, string rootDirectory)
	{
		_Title = title;
		_StartAtSelectedFile = startAtSelectedFile;
		_Runner = runner;
		_RootDirectory = rootDirectory;
	}

	public string SelectedFile { get; set; }

	public string CurrentDir { get; private set; }

	public DialogResult ShowDialog()
	{
		string initialDir = _StartAtSelectedFile && !string.IsNullOrEmpty(SelectedFile) ? PathUtil2.ParentDirectory(SelectedFile) : _RootDirectory;
		string chosen;
		if (_Runner != null)
			chosen = AppHost.ShowRemoteFileDialog(_Runner, SelectedFile, initialDir, null, FileDialogType.Open);
		else
		{
			chosen = AppHost.Invoke(() =>
			{
				using (var dlg = new OpenFileDialog { Title = _Title, InitialDirectory = initialDir, FileName = SelectedFile ?? "", Filter = "All files|*.*" })
					return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
			});
		}

		if (chosen == null)
			return DialogResult.Cancel;
		SelectedFile = chosen;
		CurrentDir = _Runner != null ? PathUtil2.ParentDirectory(chosen) : Path.GetDirectoryName(chosen);
		return DialogResult.OK;
	}
}
