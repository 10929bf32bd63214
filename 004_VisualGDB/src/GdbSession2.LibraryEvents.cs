/*
 * Wraps GDB/MI commands for a debug session: it reads child counts of variable objects, assigns
 * values, sets the architecture, moves the program counter and writes a value through a temporary
 * variable object. Log lines on the notification stream are checked for library load and unload
 * records. Each parsed record is stored, passed to Options and, when it has a path, raised as
 * LibraryLoaded. Breakpoint-modified async records refresh hit counts in Options, and library
 * lookups go to Options.LibraryTable.
 */
using System;

public partial class GdbSession2 : GdbSession
{
	public VariableResult FetchChildren(VariableObject variable)
	{
		// The child count is cached on the variable's info, so GDB is queried only when
		// NeedsRefresh is set; a failed command stores a result built from null.
		if (variable.Info.Result.NeedsRefresh)
		{
			MiOutput.MiResponse response = ExecuteDoneCommand("-var-info-num-children " + variable.Name, default(CommandOptions2));
			variable.Info.Result = new VariableResult(response != null ? response.Results : null);
		}
		return variable.Info.Result;
	}

	public bool TryAssignValue(VariableObject variable, string value, out string error)
	{
		// A null result means the command could not run at all, which is reported separately from
		// an error reply.
		CommandResult result = ExecuteMi("-var-assign " + variable.Name + " " + value, default(CommandOptions2));
		if (result == null)
		{
			error = "Cannot execute GDB command";
			return false;
		}
		// When the reply cannot be parsed, the command result's own error message is returned
		// instead.
		MiOutput.MiResponse response = ParseResult(result, true, false);
		if (response == null)
		{
			error = result.ErrorMessage;
			return false;
		}
		if (response.RecordClass == "done")
		{
			error = null;
			return true;
		}
		// For any record class other than done, the error comes from the "msg" field, or is null
		// when there are no results.
		if (response.Results != null)
			error = response.Results.GetString("msg");
		else
			error = null;
		return false;
	}

	public void SetArchitecture(string architecture)
	{
		// A null or empty architecture sends no command and leaves GDB's setting as it was.
		if (!string.IsNullOrEmpty(architecture))
			ExecuteMi("-gdb-set architecture " + architecture, default(CommandOptions2));
	}

	public void ApplyExecutionStatus(GdbDebugger.RegisterSet? registerSet)
	{
		// Without an explicit set, register names are loaded first so that base.RegisterSetKind
		// can supply the set.
		if (!registerSet.HasValue)
		{
			LoadRegisterNames();
			registerSet = base.RegisterSetKind;
		}
		if (registerSet == GdbDebugger.RegisterSet.Extended)
			SetGdbVariable("$epc2", "$pc + 3");
		else
			SetGdbVariable("$pc", "$pc + 2");
	}

	public virtual void OnSessionReset()
	{
	}

	protected void RegisterLibrary(BreakpointUpdate update)
	{
		Options.OnSharedLibraryEvent(update);
	}

	public event EventHandler<ChangeArgs> LibraryLoaded
	{
		add { u += value; }
		remove { u -= value; }
	}

	protected override void WriteLog(string text, bool isError, GdbStreamKind kind, object context, DateTime timestamp)
	{
		base.WriteLog(text, isError, kind, context, timestamp);
		// Only notification lines can hold library records; every other line is just logged by the
		// base class.
		if (kind == GdbStreamKind.Notification)
		{
			BreakpointUpdate update = ParseLibraryEvent(text);
			if (update != null)
			{
				loadedLibraries.Add(update);
				Options.OnSharedLibraryEvent(update);
				// Records without a path are still stored and passed to Options, but no
				// LibraryLoaded event is raised.
				if (update.Path != null)
				{
					var handler = u;
					if (handler != null)
						handler(this, new ChangeArgs { Name = update.Path, IsLoaded = update.IsLoaded });
				}
			}
		}
	}

	protected override void HandleAsyncRecord(MiOutput.MiResponse response)
	{
		base.HandleAsyncRecord(response);
		if (response.RecordClass == "breakpoint-modified" && response.Results != null)
		{
			int times = response.Results.GetInt("bkpt.times", -1);
			int number = response.Results.GetInt("bkpt.number", -1);
			// A missing field reads as -1, so a record lacking either the hit count or the number
			// is ignored.
			if (times != -1 && number != -1)
				Options.RefreshBreakpoint(number, times, response.Results);
		}
	}

	protected virtual BreakpointUpdate ParseLibraryEvent(string record)
	{
		bool loaded;
		// Only the record's prefix decides load or unload; any other record returns null before
		// parsing.
		if (record.StartsWith("=library-loaded"))
			loaded = true;
		else if (record.StartsWith("=library-unloaded"))
			loaded = false;
		else
			return null;

		MiOutput.MiResponse response = ParseRecord(record, true, false);
		BreakpointUpdate update = new BreakpointUpdate { IsLoaded = loaded };
		var hostName = response.GetValue("host-name");
		string name = hostName != null ? hostName.AsString() : null;
		// The host name is preferred and the id is the fallback, so Path stays null only when both
		// are absent.
		if (name == null)
		{
			var id = response.GetValue("id");
			name = id != null ? id.AsString() : null;
		}
		update.Path = name;
		var symbolsLoaded = response.GetValue("symbols-loaded");
		// SymbolsLoaded is true only for the exact value "1"; a missing field counts as false.
		update.SymbolsLoaded = (symbolsLoaded != null ? symbolsLoaded.AsString() : null) == "1";
		return update;
	}

	public bool WriteMemory(ulong value)
	{
		MiOutput.MiResponse response = ExecuteDoneCommand("-var-create - * " + Label, default(CommandOptions2));
		if (response == null)
			return false;
		string name = response.Results.GetString("name");
		if (name == null)
			return false;
		// The value is sent in hex, so 255 becomes "0xff"; the temporary variable is deleted
		// whether or not the assignment succeeded.
		bool ok = ExecuteDoneCommand(string.Format("-var-assign {0} 0x{1:x}", name, value), default(CommandOptions2)) != null;
		ExecuteMi("-var-delete " + name, default(CommandOptions2));
		return ok;
	}

	public override GdbDebugger.SharedLibrary2 FindLibraryByName(string name)
	{
		if (name == null)
			return null;
		return Options.LibraryTable.FindByName(name);
	}

	public override GdbDebugger.SharedLibrary2 FindLibraryByAddress(ulong address)
	{
		return Options.LibraryTable.FindByAddress(address);
	}
}
