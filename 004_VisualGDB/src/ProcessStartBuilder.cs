/*
 * Validates terminal start options, then builds the child environment by layering platform
 * defaults and caller entries over the current process variables. The raw layered entries are also
 * kept separately as overrides. The options object is updated in place with both dictionaries
 * before the platform provider is asked to start the terminal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

public static class ProcessStartBuilder
{
    /// <summary>
    /// Throws ArgumentNullException for a null or empty App or Cwd, or a null CommandLine or
    /// Environment.
    /// </summary>
    public static TerminalConnection CreateStartInfo(TerminalStartOptions options)
    {
        if (string.IsNullOrEmpty(options.App))
            throw new ArgumentNullException("App");
        if (string.IsNullOrEmpty(options.Cwd))
            throw new ArgumentNullException("Cwd");
        if (options.CommandLine == null)
            throw new ArgumentNullException("CommandLine");
        if (options.Environment == null)
            throw new ArgumentNullException("Environment");

        // Overrides keeps entries with empty values too; a caller entry replaces a default with
        // the same key under the platform's key comparer.
        Dictionary<string, string> overrides = new Dictionary<string, string>(TerminalPlatform.EnvironmentKeyComparer);
        foreach (KeyValuePair<string, string> kv in TerminalPlatform.DefaultEnvironment)
            overrides[kv.Key] = kv.Value;
        foreach (KeyValuePair<string, string> kv in options.Environment)
            overrides[kv.Key] = kv.Value;

        // The first call seeds from the process's variables and applies defaults; the second
        // applies caller entries into the same dictionary, so caller values win.
        IDictionary<string, string> environment = MergeEnvironment(TerminalPlatform.DefaultEnvironment, null);
        environment = MergeEnvironment(options.Environment, environment);
        options.EnvironmentOverrides = overrides;
        options.Environment = environment;
        return TerminalPlatform.Provider.StartTerminal(options, Tracer);
    }

    private static IDictionary<string, string> MergeEnvironment(IDictionary<string, string> source, IDictionary<string, string> target)
    {
        if (target == null)
        {
            target = new Dictionary<string, string>(TerminalPlatform.EnvironmentKeyComparer);
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                target[entry.Key.ToString()] = entry.Value.ToString();
        }

        foreach (KeyValuePair<string, string> kv in source)
        {
            // A null or empty value deletes the variable, so a caller entry FOO="" removes an
            // inherited FOO while overrides still records it.
            if (string.IsNullOrEmpty(kv.Value))
                target.Remove(kv.Key);
            else
                target[kv.Key] = kv.Value;
        }

        return target;
    }

    private static readonly TraceSource Tracer = new TraceSource("PtyProvider");
}
