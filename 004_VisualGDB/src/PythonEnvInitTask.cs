using System;
using System.Collections.Generic;

/// <summary>
/// Installs a tool by running a command (such as the script that creates ESP-IDF's Python
/// environment) as one stage of the installation.
/// </summary>
public class PythonEnvInitTask : Asset
{
	readonly ExtractorDirectory _Directory;
	readonly LaunchSpec _Command;
	readonly ProgressItem _Stage;

	/// <summary>
	/// How long the stage takes compared with a download (1 for a download).
	/// </summary>
	public int ProgressWeight = 1;

	/// <summary>
	/// Raised once the command's process runs.
	/// </summary>
	public event EventHandler ToolStarted;

	public PythonEnvInitTask(ExtractorDirectory directory, string title, LaunchSpec command)
	{
		_Directory = directory;
		_Command = command;
		_Stage = new ProgressItem(title);
	}

	public override IEnumerable<ProgressItem> ProgressItems => new[] { _Stage };

	public override bool Installer(ProgressContext ctx)
	{
		return StageRunner.RunProcessingItem(_Stage, () => ExtractorRunner.Run(_Directory, _Command, ctx, null, false, () => ToolStarted?.Invoke(this, EventArgs.Empty)));
	}
}
