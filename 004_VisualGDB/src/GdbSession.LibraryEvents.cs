/*
 * Handles a GDB/MI session's variable writes, stop-point register adjustment, library load/unload
 * notices and breakpoint lookups, sharing commandRouter as the store for libraries and
 * breakpoints. Async lines pass through ParseLibraryRecord; each hit becomes a BreakpointUpdate
 * that is logged in sessionEvents, registered with the router and, if it has a path, raised
 * through LibraryNotification. Breakpoint-modified result records feed hit counts into the same
 * router.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using VisualGDBExtensibility;
using BSPEngine;

public partial class GdbSession : GdbDebugger
{
    public bool TryAssignValue(VariableObject variable, string value, out string errorMessage)
    {
        // A null result means the command was never run; a null record means the wait failed, so
        // the command's own ErrorText is returned.
        CommandResult rslt = ExecuteCommand("-var-assign {0} {1}", new object[] { variable.Name, value });
        if (rslt == null)
        {
            errorMessage = "Cannot execute GDB command";
            return false;
        }

        MiOutput.MiRecord record = WaitForResultRecord(rslt, true, false);
        if (record == null)
        {
            errorMessage = rslt.ErrorText;
            return false;
        }

        if (record.Class == "done")
        {
            errorMessage = null;
            return true;
        }
        errorMessage = record.Results?.GetString("msg");
        return false;
    }

    public void ApplyExecutionState(DebugModel.StopReason? token)
    {
        if (token == null)
        {
            // With no reason given, the latest stop reason is refreshed and used instead.
            RefreshStopReason();
            token = base.LastStopReason;
        }

        switch (token)
        {
            // These two stop reasons write $pc + 3 into $epc2 and leave $pc alone; every other
            // reason, including a still-null one, advances $pc by 2.
            case DebugModel.StopReason.SoftwareBreakpoint:
            case DebugModel.StopReason.BreakInstruction:
                AssignRegister("$epc2", "$pc + 3");
                break;
            default:
                AssignRegister("$pc", "$pc + 2");
                break;
        }
    }

    public virtual void OnReset()
    {
    }

    protected void RegisterLibrary(BreakpointUpdate update)
    {
        commandRouter.AddLibrary(update);
    }

    protected override void OnAsyncRecord(string line, bool isError, LogLevel level, object context, DateTime timestamp)
    {
        base.OnAsyncRecord(line, isError, level, context, timestamp);
        if (level == LogLevel.AsyncNotification)
        {
            // Non-library notifications yield null here and only reach the base handler.
            BreakpointUpdate update = ParseLibraryRecord(line);
            if (update != null)
            {
                sessionEvents.Add(update);
                commandRouter.AddLibrary(update);
                if (update.targetPath != null)
                    LibraryNotification?.Invoke(this, new NotificationArgs() { Path = update.targetPath, IsAdded = update.isAdded });
            }
        }
    }

    protected override void OnResultRecord(MiOutput.MiRecord record)
    {
        base.OnResultRecord(record);
        if (record.Class == "breakpoint-modified" && record.Results != null)
        {
            // -1 stands for a missing field, so the count is forwarded only when both fields are
            // present.
            int times = record.Results.GetInt("bkpt.times", -1);
            int number = record.Results.GetInt("bkpt.number", -1);
            if (times != -1 && number != -1)
                commandRouter.UpdateHitCount(number, times, record.Results);
        }
    }

    protected virtual BreakpointUpdate ParseLibraryRecord(string line)
    {
        bool isAdded;
        if (line.StartsWith("=library-loaded"))
            isAdded = true;
        else if (line.StartsWith("=library-unloaded"))
            isAdded = false;
        else
            return null;

        var t = ParseRecord(line, true, false);
        BreakpointUpdate li = new BreakpointUpdate() { isAdded = isAdded };
        // host-name is preferred over id; if both are absent, targetPath stays null and no
        // notification is raised.
        li.targetPath = t.Find("host-name")?.asString() ?? t.Find("id")?.asString();
        // Symbols count as loaded only for the exact string "1".
        li.symbolsLoaded = t.Find("symbols-loaded")?.asString() == "1";

        return li;
    }

    public bool TryWriteValueAtAddress(ulong value)
    {
        // Creates a temporary, auto-named variable object bound to the program-counter register.
        var t = TransmitAndReceive("-var-create - * " + programCounterRegister, new object[0]);
        if(t == null)
            return false;

        string tname = t.Results.GetString("name");
        if(tname == null)
            return false;

        // The value is sent in hex, e.g. 4096 becomes 0x1000; the variable is deleted whether or
        // not the assignment succeeded.
        bool rslt = null != TransmitAndReceive("-var-assign {0} 0x{1:x}", new object[] { tname, value });
        ExecuteCommand("-var-delete {0}", new object[] { tname });
        return rslt;
    }

    public override DebugModel.BreakpointInfo LookupTypeByName(string dsc)
    {
        if(dsc == null)
            return null;

        return commandRouter.BreakpointList.FindByLocation(dsc);
    }

    public override DebugModel.BreakpointInfo LookupTypeByAddress(ulong addr)
    {
        return commandRouter.BreakpointList.FindByAddress(addr);
    }
}
