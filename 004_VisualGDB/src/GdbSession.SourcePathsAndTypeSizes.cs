/*
 * Resolves source paths reported by the debugger against the session's path mappings, and queries
 * the target's primitive type sizes through GDB/MI. FindSourceFile normalizes both sides with
 * NormalizePath and the slash and drive-letter converters, and TryGetAddressRange falls back to it
 * when the path as given fails. The constructor creates the session's helper objects and
 * subscribes the breakpoint router to base events. PrimitiveTypeSizes issues one sizeof query per
 * type through GetTypeSize and caches the result only after the pointer and int queries succeed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using MeldeTia;
using VisualGDBExtensibility;
using DravidorVSPlugin;
using VisualGDBExpressions;
using System.Windows.Automation;

public partial class GdbSession : GdbDebugger
{
    /// <summary>
    /// A null path gives an empty string. With resolveParentReferences, "a/b/../c" finds "/.." at 3
    /// and the previous slash at 1, then removes "b/../" to give "a/c".
    /// </summary>
    static string NormalizePath(string path, bool resolveParentReferences, bool convertBackslashes)
    {
        if (path == null) return "";
        if (convertBackslashes) path = path.Replace('\\', '/'); // Also normalize slashes
        // Preserve double slash at the beginning (for unc paths)
        string prefix = "";
        if (path.StartsWith("//"))
        {
            prefix = "//";
            path = path.Substring(2);
        }

        // Remove double slashes and back references if always resolve
        string result = path;
        // Repeats until no "//" remains, so a run such as "///" also becomes a single slash.
        do
        {
            path = result;
            result = path.Replace("//", "/");
        } while (result != path);
        if (resolveParentReferences)
            while (true)
            {
                int parentRef = result.IndexOf("/..");
                // A path starting with "/.." or lacking "/.." stops the loop, so leading parent
                // references are kept.
                if (parentRef < 1) break;
                int slash = result.LastIndexOf('/', parentRef - 1);
                if (slash == -1) break;
                result = result.Remove(slash + 1, Math.Min(parentRef - slash + 3, result.Length - slash - 1));
            }
        return prefix + result;
    }

    static string ToForwardSlashes(string path)
    {
        if (path != null)
            path = path.Replace('\\', '/');
        return path;
    }

    /// <summary>
    /// Turns a path whose second segment is one character into a drive-letter path, for example
    /// "/c/src/x.c" into "c:/src/x.c".
    /// </summary>
    static string ConvertCygwinPath(string path)
    {
        if (path != null && path.Length >= 3 && path[0] == '/' && path[2] == '/')
            return path[1].ToString() + ":" + path.Substring(2);
        return path;
    }

    public string FindSourceFile(string path)
    {
        LoadMappings();
        // Comparison ignores case if any mapping value starts with /cygdrive or has a drive-letter
        // colon at index 1.
        bool ignoreCase = false;
        foreach (KeyValuePair<string, string> pair in pathMappings)
            if (pair.Value.StartsWith("/cygdrive") || (pair.Value.Length >= 2 && pair.Value[1] == ':'))
            {
                ignoreCase = true;
                break;
            }

        StringComparer comparer = ignoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.InvariantCulture;
        string forwardSlashPath = ToForwardSlashes(path), normalizedPath = NormalizePath(path, true, true), fileName = System.IO.Path.GetFileName(path);
        foreach (var pair in pathMappings)
        {
            var normalizedValue = NormalizePath(pair.Value, true, true);
            // Mappings whose file name differs are skipped before the costlier full-path
            // comparisons.
            if (comparer.Compare(PathUtility.GetUnixFileName(normalizedValue.Replace('\\', '/')), fileName) != 0) continue;
            // Tries the path as given with forward slashes, then normalized, then both converted
            // from the one-letter drive form, then the mapping's /cygdrive form. The stored,
            // unnormalized mapping value is returned, and null is returned if nothing matches.
            if (comparer.Compare(normalizedValue, forwardSlashPath) == 0 || comparer.Compare(normalizedValue, normalizedPath) == 0 || comparer.Compare(ConvertCygwinPath(normalizedValue), ConvertCygwinPath(normalizedPath)) == 0 || comparer.Compare(PathUtility.ConvertCygdrivePath(normalizedValue), ConvertCygwinPath(normalizedPath)) == 0)
                return pair.Value;
        }
        return null;
    }

    public override bool TryGetAddressRange(string file, int line, out ulong startAddress, out ulong endAddress)
    {
        // The requested path is tried first, so the mapping lookup runs only when that fails.
        if (base.TryGetAddressRange(file, line, out startAddress, out endAddress)) return true;
        string mappedFile = FindSourceFile(file);
        if (mappedFile != null)
            return base.TryGetAddressRange(mappedFile, line, out startAddress, out endAddress);
        return false;
    }

    public GdbSession(GDBController.GDBSettings settings, SessionContext context) : base(context)
    {
        sessionEvents = new System.Collections.Generic.List<GdbSession.BreakpointUpdate>();
        evaluationOptions = new GdbSession.EvaluationOptions() { Enabled = true, Strict = false };
        variableObjects = new System.Collections.Generic.List<GdbSession.PendingDeletion>();
        stateTracker = new GdbSession.StateTracker();
        programCounterRegister = "$pc";
        keyValuePattern = new SerializableRegex("^([^ \t]+)[ \t]+([^ \t].*)$");
        
        if (settings != null)
            this.settings = settings;

        commandRouter = new GdbSession.Breakpoints(this);
        // The breakpoint router gets every event the base debugger raises for the rest of the
        // session.
        base.EventReceived += commandRouter.HandleEvent;

        // A null settings argument is treated as signals enabled and smart stepping disabled.
        if (settings == null || !settings.DisableSignals)
            signalTracker = new GdbSession.SignalTracker(this);

        frameCache = new GdbSession.FrameCache(this);

        if (settings != null && settings.EnableSmartStepping)
            steppingHelper = new SteppingHelper();
    }

    public int GetTypeSize(string typeName)
    {
        // Returns -1 if there is no result record, the status is not "done", or the record has no
        // result. Otherwise it returns the "value" field, which also defaults to -1.
        CommandResult result = ExecuteCommand("-data-evaluate-expression \"sizeof({0})\"", typeName);
        MiOutput.MiRecord record = GetResultRecord(result, true, false);
        if (record == null || record.Status != "done" || record.Result == null)
            return -1;
        return record.Result.GetValue("value", -1);
    }

    public GdbSession.PrimitiveTypeSizes2 PrimitiveTypeSizes
    {
        get
        {
            // Only a fully resolved set is cached. When the pointer or int query fails, a new
            // empty instance is returned and nothing is cached, so the next read queries again
            // unless sizesResolved is set.
            if (typeSizeCache != null) return typeSizeCache;
            if (sizesResolved) return new GdbSession.PrimitiveTypeSizes2();

            GdbSession.PrimitiveTypeSizes2 sizes = new GdbSession.PrimitiveTypeSizes2();

            sizes.PointerSize = GetTypeSize("void *");
            if (sizes.PointerSize == -1) return new GdbSession.PrimitiveTypeSizes2();

            sizes.IntSize = GetTypeSize("int");
            if (sizes.IntSize < 0) return new GdbSession.PrimitiveTypeSizes2();

            sizes.ShortSize = GetTypeSize("short");
            sizes.LongSize = GetTypeSize("long");
            sizes.LongLongSize = GetTypeSize("long long");
            sizes.CharSize = GetTypeSize("char");

            sizes.WCharSize = GetTypeSize("wchar_t");
            sizes.FloatSize = GetTypeSize("float");
            sizes.DoubleSize = GetTypeSize("double");
            sizes.LongDoubleSize = GetTypeSize("long double");

            // A 2-byte wchar_t makes GDB decode wide strings on the target as UTF-16.
            if (sizes.WCharSize == 2)
                ExecuteCommand("-gdb-set target-wide-charset UTF-16");

            typeSizeCache = sizes;
            return sizes;
        }
    }
}
