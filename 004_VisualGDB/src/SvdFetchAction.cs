using System;
using System.Collections.Generic;

/// <summary>
/// Installs a tool with the given action (such as a Git clone) as one stage of the installation.
/// </summary>
public class SvdFetchAction : Asset
{
	readonly Action<ProgressContext> _Action;
	readonly ProgressItem _Stage;

	public SvdFetchAction(string title, Action<ProgressContext> action)
	{
		_Action = action;
		_Stage = new ProgressItem(title);
	}

	public override IEnumerable<ProgressItem> ProgressItems => new[] { _Stage };

	public override bool Installer(ProgressContext ctx)
	{
		return StageRunner.RunProcessingItem(_Stage, () => _Action(ctx));
	}
}
