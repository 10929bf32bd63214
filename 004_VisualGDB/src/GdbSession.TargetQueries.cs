/*
 * Reads target details from GDB, builds a filtered list of names, and sets up the 'step into new
 * instance' breakpoint during initialization. ReadTargetInfo sends "info target" and scans each
 * returned line with two regexes, keeping the first symbols path and the first image number.
 * CollectNames calls s(), then gathers values from z and strings from q. OnInitialize calls
 * SetStepIntoBreakpoint unless e is set.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class GdbSession : GdbDebugger
{
    public virtual TargetInfo ReadTargetInfo()
    {
        if (!settings.Features.SupportTargetCommand)
            return default(TargetInfo);

        var ki = k5("info target");
        if (ki == null || ki.a == null)
            return default(TargetInfo);

        TargetInfo result = new TargetInfo();

        Regex symbolRegex = new Regex(@"^[ \t]*Symbols from (.*)\.$");
        // For "... 1234.0x1a2b." the group captures "1234.0x1a2b"; the dot cut below leaves
        // "1234".
        Regex imageAddrRegex = new Regex(@"^[ \t]*Using the running image .* ([0-9]+|[0-9]+\.0x[0-9a-fA-F]+)\.$");
        foreach (string s in ki.a)
        {
            var match = symbolRegex.Match(s);
            if (match.Success)
            {
                // Only the first matching line is kept; later matches are ignored.
                if (result.a == null)
                    result.a = match.Groups[1].ToString().Trim('\'', '"', ' ', '\t');
            }

            match = imageAddrRegex.Match(s);
            if (match.Success)
            {
                // Zero counts as unset, so a parsed 0 lets a later line fill it.
                if (result.b == 0)
                {
                    string addrString = match.Groups[1].ToString();
                    int dot = addrString.IndexOf('.');
                    if (dot != -1)
                        addrString = addrString.Substring(0, dot);

                    // On a parse failure TryParse writes 0, leaving the field unset.
                    int.TryParse(addrString, out result.b);
                }
            }
        }

        return result;
    }

    public List<string> CollectNames()
    {
        List<string> stackFrames = new List<string>();
        s();
        foreach (var kv in z)
        {
            // Empty entries and entries beginning with '<' are skipped here; the same filter
            // applies to q.
            if (String.IsNullOrEmpty(kv.Value))
                continue;
            else if (kv.Value[0] == '<')
                continue;
            stackFrames.Add(kv.Value);
        }

        foreach (string s in q)
            if (!String.IsNullOrEmpty(s) && s[0] != '<')
                stackFrames.Add(s);
        return stackFrames;
    }

    protected override void OnInitialize()
    {
        base.OnInitialize();
        if (!e)
            SetStepIntoBreakpoint();
    }

    public void SetStepIntoBreakpoint()
    {
        if (string.IsNullOrEmpty(settings.StepIntoNewInstanceEntry))
            return;

        // A breakpoint that already exists is not created again.
        if (this.l2 != null)
            return;

        this.l2 = commandRouter.j(settings.StepIntoNewInstanceEntry, out _, false);

        // The handler is hooked only when the breakpoint resolved to at least one location.
        if (this.l2 != null && this.l2.HasLocations)
        {
            d7 += new ModuleEventHandler(ResolveStopFrame);
            return;
        }

        OnAsyncRecord("Warning: could not set a breakpoint on " + settings.StepIntoNewInstanceEntry + ". 'Step into new instance' will not work.", true, LogLevel.b, null, DateTime.MinValue);
        // The unresolved breakpoint is removed and the field cleared, so a later call can try
        // again.
        if (this.l2 != null)
        {
            commandRouter.t2(this.l2);
            this.l2 = null;
        }
    }
}
