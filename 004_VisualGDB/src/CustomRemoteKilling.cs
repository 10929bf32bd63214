/*
 * Finds running remote processes by image name, asks the user whether to kill them, and sends
 * SIGKILL to each one, then reports whether none are left. TerminateRunningInstances drives the
 * flow: GetProcessIDsFromName looks up PIDs with pidof and falls back to pgrep, a pstree lookup
 * may replace each PID with a matching descendant, and KillSinglePID issues the kill, first
 * plainly and then as root. MoveAsideFile deals with a local file that cannot be opened for
 * writing by renaming it. ExcludedRemoteDirStore keeps per-host directory flags in the registry
 * and swallows every registry error.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dravidor;
using VisualGDBExtensibility;
using Dravidor.GUI.Portable.Legacy;

internal static class ProcessTerminator
{
    public static bool TerminateRunningInstances(CommandRunner2 ops, string localImageName, string remoteImagePathRegex, IItemizedProgressReporter pr)
    {
        // The same converted name is used for the first lookup and the final check, so both
        // queries look for the same processes.
        string linuxImageName = PathUtil2.ToFullPath(localImageName);
        List<int> pids = GetProcessIDsFromName(ops, linuxImageName);
        // With no matching process there is nothing to terminate, and the method returns false,
        // just as it does when the user declines.
        if (pids.Count == 0)
            return false;

        string descr;
        if (pids.Count == 1)
            descr = "PID = " + pids[0];
        else
        {
            // Builds a comma-separated list, so PIDs 12 and 34 give "PIDs = 12, 34".
            descr = null;
            foreach (var v in pids)
                if (descr == null)
                    descr = v.ToString();
                else
                    descr = descr + ", " + v;
            descr = "PIDs = " + descr;
        }

        bool bResult;

        // When a reporter is passed, the question goes through it as an IGuiThreadInvoker, and the
        // cast throws if the reporter does not implement that interface.
        if (pr != null)
            bResult = ((IGuiThreadInvoker)pr).InvokeGUIAction<bool>(() => Dialogs2.AskWarning("{0} cannot be overwritten because it's already running ({1}). Do you want to try terminating it?", new object[] { localImageName, descr }));
        else
            bResult = Dialogs2.AskWarning("{0} cannot be overwritten because it's already running ({1}). Do you want to try terminating it?", new object[] { localImageName, descr });

        if (!bResult)
            return false;
        new SessionGuard(ops);

        foreach (int pid in pids)
        {
            // Defaults to the PID that was found, so this PID is killed if pstree fails, matches
            // nothing or throws.
            int rpid = pid;

            try
            {
                //Some sort of GDB proxy may be used, so we need to kill the real process
                var res = ops.RunCommand("pstree", "-psAl " + pid, null, null, -1, CommandFlags.None, null);

                string str = res.OutputLines == null ? null : string.Join("\n", res.OutputLines);
                if (str != null)
                {
                    // The caller's pattern is used unescaped and must be followed by "(digits)-".
                    // For example, a pattern of myapp and output containing "myapp(4321)-+-" gives
                    // rpid 4321. A bad pattern or a number that does not fit an int is swallowed
                    // by the empty catch.
                    var regex = new Regex(remoteImagePathRegex + @"\(([0-9]+)\)-");
                    var m = regex.Match(str);
                    if (m.Success)
                        rpid = Int32.Parse(m.Groups[1].ToString());
                }
            }
            catch { }

            // An exception is thrown only if both the plain kill and the root kill report failure.
            if (!KillSinglePID(ops, rpid, false))
                if (!KillSinglePID(ops, rpid, true))
                    throw new Exception("Cannot kill PID " + rpid + ". Try killing it manually.");
        }
        // Checks again instead of trusting the kill results, so true means no process with that
        // name remains.
        pids = GetProcessIDsFromName(ops, linuxImageName);
        return pids.Count == 0;
    }

    static bool KillSinglePID(CommandRunner2 ops, int pid, bool requireSudo)
    {
        return ops.RunCommand("kill", "-s KILL " + pid, null, null, -1, requireSudo ? CommandFlags.RequireRootPrivileges : CommandFlags.None, null).Success;
    }

    static string EscapeForSingleQuotes(string text)
    {
        if (text == null)
            return text;
        // Ends the quote, adds an escaped quote and opens a new one, so a'b becomes a'\''b, which
        // the shell reads as a'b inside single quotes.
        return text.Replace("'", "'\\''");
    }

    private static List<int> GetProcessIDsFromName(CommandRunner2 ops, string linuxImageName)
    {
        var res = new List<int>();

        // pidof prints all PIDs on one line separated by spaces, and any token that is not a
        // number is skipped.
        var toolRes = ops.RunCommand("pidof", "'" + EscapeForSingleQuotes(linuxImageName) + "'", null, null, -1, CommandFlags.None, null);

        var output = toolRes.OutputLines;
        if (output != null)
            foreach (var line in output)
                if (line != null)
                    foreach (var i in line.Split(' '))
                    {
                        int pid;
                        if (int.TryParse(i, out pid))
                            res.Add(pid);
                    }

        if (res.Count == 0)
        {
            // The pattern (^|/)name matches the name at the start or right after a slash, and
            // pgrep prints one PID per line.
            toolRes = ops.RunCommand("pgrep", $"'(^|/){EscapeForSingleQuotes(linuxImageName)}'", null, null, -1, CommandFlags.None, null);

            output = toolRes.OutputLines;
            if (output != null)
                foreach (var line in output)
                {
                    int pid;
                    if (int.TryParse(line, out pid))
                        res.Add(pid);
                }
        }
        return res;
    }

    public static void MoveAsideFile(string machinePath)
    {
        try
        {
            if (!System.IO.File.Exists(machinePath))
                return;

            // File.CreateText empties an existing file, so success leaves the file at zero length
            // and in place.
            using (System.IO.File.CreateText(machinePath))
            { }
        }
        catch
        {
            for (int i = 0; i < 20; i++)
            {
                // Tries names such as app.old00 up to app.old19, deleting any old copy first. If
                // all 20 attempts fail, the method returns silently.
                string name = System.IO.Path.ChangeExtension(machinePath, $".old{i:d2}");
                try
                {
                    if (System.IO.File.Exists(name))
                        System.IO.File.Delete(name);

                    System.IO.File.Move(machinePath, name);
                    return;
                }
                catch { }
            }
        }
    }
}

internal class ExcludedRemoteDirStore
{
    Microsoft.Win32.RegistryKey _Key;

    /// <summary>
    /// _Key stays null when the settings are invalid or the key cannot be opened. Then SetExcluded
    /// does nothing and IsExcluded returns false.
    /// </summary>
    public ExcludedRemoteDirStore(ZalmeZa.Commands.RemoteHostSettings dest)
    {
        try
        {
            if (ZalmeZa.Commands.RemoteHostSettings.IsValid(dest))
                _Key = AppHost.OpenRegistryKey("Wizards\\Linux\\ExcludedRemoteDirs\\" + dest.HostName, true);
        }
        catch { }
    }

    public void SetExcluded(string dir, bool excluded)
    {
        if (_Key == null || dir == null)
            return;

        try
        {
            // An excluded directory is stored as the value 1 under its own name, and clearing it
            // deletes the value only if it exists.
            if (excluded)
                _Key.SetValue(dir, 1);
            else if (_Key.GetValue(dir) != null)
                _Key.DeleteValue(dir);
        }
        catch { }
    }

    public bool IsExcluded(string dir)
    {
        if (_Key == null || dir == null)
            return false;
        try
        {
            object v = _Key.GetValue(dir);
            // Only a nonzero int counts as excluded, and a value of any other type reads as false.
            if (v is int)
                return (int)v != 0;
            return false;
        }
        catch
        {
            return false;
        }
    }
}
