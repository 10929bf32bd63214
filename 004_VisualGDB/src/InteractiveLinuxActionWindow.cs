using System;
using System.Linq;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// Runs an action on a Linux machine under the program's progress window: one task for each of
/// its steps, the commands' output in the window's log and its abort button ending the action at
/// its next command.
/// </summary>
internal static class InteractiveLinuxActionWindow
{
	public static _Result RunActionInteractively<_Result>(CommandRunner2 runner, Func<IUserInterfaceHost, _Result> action, string title, ActionStep[] steps)
	{
		return AppHost.ActionRunner.RunItemized<_Result>(progress =>
		{
			var host = new MountAction(runner, (line, type) => progress.AppendLogLine(line), new ActionToken(progress), true);
			var result = action(host);
			progress.ReportTaskCompletion(true);
			return result;
		}, title, null, (steps ?? new ActionStep[0]).Select(s => s.Name).ToArray());
	}
}
