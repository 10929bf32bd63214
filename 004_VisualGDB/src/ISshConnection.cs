using System;

/// <summary>
/// Runs a script file that is already on the target, handing each line it prints to the callback
/// (SwitchState.On for standard output, Off for errors); a script that fails throws.
/// </summary>
public interface ISshConnection
{
	void RunScriptFile(string path, Action<string, SwitchState> onLine);
}
