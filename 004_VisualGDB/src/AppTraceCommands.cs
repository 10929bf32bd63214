/*
 * Builds a GDB monitor command that starts app tracing into a file, using a prefix from the debug
 * method's extra parameters.
 */
using BSPEngine;
using System;
using System.Linq;

public static class AppTraceCommands
{
    public static string BuildMonitorCommand(string sysViewOutputFile, DebugMethod BSPDebugMethod)
    {
        string prefix = BSPDebugMethod?.ExtraParameters?.FirstOrDefault(e => e.Key == "com.dravidor.apptrace_command").Value;
        if (prefix == null)
            prefix = "esp32 apptrace";

        // Backslashes become forward slashes for the file URI, so C:\out\t.svdat becomes
        // C:/out/t.svdat.
        var normalizedPath = sysViewOutputFile.Replace('\\', '/');

        return $"monitor {prefix} start \"file://{normalizedPath}\" 1";
    }

}
