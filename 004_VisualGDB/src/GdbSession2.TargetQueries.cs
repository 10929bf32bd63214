/*
 * Queries the GDB session for target details and known source file names, and sets a step-into
 * breakpoint when the session starts or is reset. ReadTargetInfo runs "info target" and scans each
 * console line for the entry point symbol, process ID and entry address. GetNames loads the source
 * list, then merges mapped names with plain file names.
 */
using System;
using System.Collections.Generic;

public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// Gets information about the target (entry point, process ID and entry point address)
    /// </summary>
    public virtual TargetInfo ReadTargetInfo()
    {
        // Without target command support, callers get default(TargetInfo), the same result as when
        // the command yields no output.
        if (!Settings.Features.SupportTargetCommand)
            return default(TargetInfo);

        CommandResult rslt = this.ExecuteCommandFormat("info target", new object[0]);
        if (rslt == null || rslt.ConsoleOutput == null)
            return default(TargetInfo);

        TargetInfo ret = new TargetInfo();

        foreach(string line in rslt.ConsoleOutput)
        {
            RegexMatch match = Patterns.regexTargetEntryPoint.Match(line);
            // Only the first matching line sets each field. A process ID or address of zero counts
            // as unset, so a later line may still fill it.
            if (match.Success && ret.symEntryPoint == null)
                ret.symEntryPoint = match.Groups[1].ToString().Trim('\'', '\"', ' ', '\t');

            match = Patterns.regexTargetProcessID.Match(line);
            if (match.Success && ret.nProcessID == 0)
            {
                string pid = match.Groups[1].ToString();

                // Only the text before the first '.' is kept, so "1234.1" becomes "1234". If
                // parsing fails, nProcessID stays 0.
                int commaPos = pid.IndexOf('.');
                if (commaPos != -1)
                    pid = pid.Substring(0, commaPos);

                int.TryParse(pid, out ret.nProcessID);
            }

            match = Patterns.regexTargetEntryPointAddr.Match(line);
            if (match.Success && ret.nEntryPointAddr == 0)
                KeyValueSplitter.ParseULong(match.Groups[1].Value, out ret.nEntryPointAddr);
        }

        
        return ret;
    }

    /// <summary>
    /// Queries the source file names known to the debugger
    /// </summary>
    /// <returns>List of source file names, skipping empty and special ones</returns>
    public List<string> GetNames()
    {
        List<string> ret = new List<string>();

        LoadSourceFileList();

        // Mapped names come first, then FileNames. Names that are empty or start with '<' are
        // dropped, and duplicates across the two sources are kept.
        foreach (KeyValuePair<string, string> fileName in FileNameMappings)
        {
            if (string.IsNullOrEmpty(fileName.Value))
                continue;
            if (fileName.Value[0] == '<')
                continue;

            ret.Add(fileName.Value);
        }

        foreach (string fileName in FileNames)
        {
            if (string.IsNullOrEmpty(fileName))
                continue;
            if (fileName[0] == '<')
                continue;

            ret.Add(fileName);
        }

        return ret;
    }

    protected override void OnSessionStarted()
    {
        base.OnSessionStarted();
        // The step-into breakpoint is set at session start only in Default mode, while Reset sets
        // it in any mode.
        if (Mode == BreakpointMode.Default)
            SetStepIntoBreakpoint();
    }

    public void Reset()
    {
        SetStepIntoBreakpoint();
    }
}
