using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;

/// <summary>
/// Changes the revision of an mbed library. Its reference file (&lt;name&gt;.lib or .bld beside the
/// library's folder) holds the repository URL and, after a '#', the revision the program uses;
/// the window shows both and takes another revision (a hash, tag or branch), which mbed update
/// checks out in the library's folder and writes back into the reference file.
/// </summary>
internal class MbedLibraryVersionWindow : Window
{
	readonly TextBox _Revision;

	MbedLibraryVersionWindow(string url, string revision)
	{
		Title = "Change mbed library version";
		Width = 500;
		SizeToContent = SizeToContent.Height;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var grid = new Grid { Margin = new Thickness(10) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		AddRow(grid, "Repository:", new TextBox { Text = url, IsReadOnly = true, Margin = new Thickness(0, 2, 0, 2) });
		_Revision = new TextBox { Text = revision ?? "", Margin = new Thickness(0, 2, 0, 2) };
		AddRow(grid, "Revision:", _Revision);

		Content = FormDialogLayout.Build(grid, (s, e) =>
		{
			if (string.IsNullOrWhiteSpace(_Revision.Text))
				Dialogs2.ReportException(new Exception("Please specify the revision"));
			else
				DialogResult = true;
		});
	}

	static void AddRow(Grid grid, string label, FrameworkElement control)
	{
		int row = grid.RowDefinitions.Count;
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var caption = new Label { Content = label, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetRow(caption, row);
		Grid.SetRow(control, row);
		Grid.SetColumn(control, 1);
		grid.Children.Add(caption);
		grid.Children.Add(control);
	}

	/// <summary>
	/// Shows the library's revision and checks out the one chosen (mbed update in the library's
	/// folder, with the mbed scripts of the client's Python environment). False when the window was
	/// cancelled or the revision left as it was; a failed update throws with mbed's output.
	/// </summary>
	public static bool RunOrThrow(string referenceFile, MbedPythonClient pythonClient)
	{
		if (referenceFile == null || !File.Exists(referenceFile))
			throw new Exception("Missing library reference file " + referenceFile);

		string reference = File.ReadAllLines(referenceFile).FirstOrDefault(l => l.Trim() != "")?.Trim() ?? "";
		int hash = reference.IndexOf('#');
		string url = hash == -1 ? reference : reference.Substring(0, hash);
		string revision = hash == -1 ? null : reference.Substring(hash + 1);

		var window = new MbedLibraryVersionWindow(url, revision);
		if (AppHost.ShowDialog(window) != true)
			return false;
		string newRevision = window._Revision.Text.Trim();
		if (newRevision == revision)
			return false;

		string libraryDirectory = Path.Combine(Path.GetDirectoryName(referenceFile), Path.GetFileNameWithoutExtension(referenceFile));
		CommandLineAction command = PythonLocator.Instance.EnsurePython(pythonClient).RunMbedCommand("update " + newRevision, libraryDirectory);
		using (var process = new RunOptions(command, null, null, RunOptions.Flags.Default, null))
		{
			var output = new System.Collections.Generic.List<string>();
			process.LineReceived += (state, line) => { lock (output) output.Add(line); };
			process.Start();
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception("mbed update exited with code " + process.ExitCode + ":\r\n" + string.Join("\r\n", output));
		}

		File.WriteAllText(referenceFile, url + "#" + newRevision + "\n");
		return true;
	}
}
