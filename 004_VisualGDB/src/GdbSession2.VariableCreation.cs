/*
 * Builds and runs debugger MI commands that create a variable object for an expression in a given
 * thread and frame, complete partial expressions, and fetch the last returned value. Failures or
 * missing response fields yield null rather than exceptions. While isEnabled2 is null, the first
 * completion reply settles it.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

public partial class GdbSession2 : GdbSession
{
	internal VariableObject CreateVariable(string name, ResponseSession.DebugThread thread, int frame, out string functionCallResult, string expr = null)
	{
		DeleteTrackedVariables();
		functionCallResult = null;

		string childKey = name;
		// The name is wrapped in double quotes below, so embedded quotes are escaped except under
		// LLDB.
		if (!this.VersionInfo.IsLldb)
			childKey = childKey.Replace("\"", "\\\"");

		MiOutput.MiResponse r = this.ExecuteFrameSensitive(string.Format("-var-create - * \"{0}\"", childKey), thread, frame, out functionCallResult, true, true, GetCurrentContext(default(CommandOptions2)));
		if (r == null)
			return null;

		// A non-done reply passes its "msg" text out through functionCallResult.
		if (r.RecordClass != "done")
		{
			if (r.Results != null)
				functionCallResult = r.Results.GetString("msg");
			return null;
		}

		if (r.Results == null)
			return null;

		string varName = r.Results.GetString("name");
		if (varName == null)
			return null;

		// When given, expr replaces name as the shown expression.
		var v = new VariableObject(this, varName, expr ?? name, true, thread, frame, r.Results);
		v.Info.Value = r.Results.GetString("value");
		v.Info.Type = r.Results.GetString("type");
		v.Info.Result = new VariableResult(r.Results);

		return v;
	}

	public string[] CompleteExpression(string a)
	{
		if (isEnabled2 == false)
			return null;

		// Backslashes are escaped before quotes, so a"b becomes a\"b without doubling the added
		// backslash.
		CommandResult command = this.ExecuteMi("-complete \"" + (a ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"", default(CommandOptions2));
		if (command == null)
			return null;

		MiOutput.MiResponse tel = this.ParseResult(command, true, false);
		MiOutput.MiValue unit = tel != null ? tel.GetValue("matches") : null;
		MiOutput.MiList matches = unit as MiOutput.MiList;
		if (matches == null)
		{
			// A first reply without a matches list disables completion, so later calls return at
			// the top without sending anything.
			if (!isEnabled2.HasValue)
				isEnabled2 = false;
			return null;
		}

		if (!isEnabled2.HasValue)
			isEnabled2 = true;

		List<MiOutput.MiValue> results = matches.Items;
		if (results == null)
			return null;

		return DataExtensions.ArraySelect(results, ax => ax.AsString());
	}

	public VariableObject GetCurrentVariable()
	{
		ResponseSession.FrameArgs args = this.LastResultVariable;
		if (args.Name == null)
			return null;

		string error;
		return RunCommandByKind(args.Name, args.ThreadId, 0, out error, ReturnedValueLabel);
	}
}
