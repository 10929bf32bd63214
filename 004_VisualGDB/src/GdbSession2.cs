/*
 * Queries GDB/MI for the sizes of C types, caches the set of primitive sizes, and creates variable
 * objects for a thread given either by id or by reference. GetTypeSize evaluates sizeof for one
 * type, and PrimitiveTypes calls it once per primitive type before storing the result in state.
 * EnterContext and GetCurrentContext share activeContext and lockOwnerThreadId under a lock on
 * LastResult, so a stored command policy is returned only to the thread that entered it.
 */
using static MiOutput;
using System;
using System.Threading;

public partial class GdbSession2 : GdbSession, VisualGDBExtensibility.IGDBSession
{
    /// <summary>
    /// The session as the plug-ins that it loads (thread providers) see it.
    /// </summary>
    public VisualGDBExtensibility.IGDBSession GDBSession => this;

    /// <summary>
    /// The user's preferences of this session (a VisualGDBUserPreferences.DebugPreferencesBase),
    /// that its plug-ins update; null when the session keeps none.
    /// </summary>
    public VisualGDB.VisualGDBUserPreferences.PreferencesStore _UpdatedPreferences;

    public int GetTypeSize(string typeName, bool throwOnError = false)
    {
        // Backslashes are doubled before quotes are escaped so the name fits inside the quoted MI
        // argument; reversing the order would double the backslashes added for quotes. For
        // example, a"b becomes a\"b.
        string escapedName = (typeName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        CommandResult result = ExecuteMi("-data-evaluate-expression \"sizeof(" + escapedName + ")\"", default(CommandOptions2));
        if (result == null && throwOnError)
            throw new Exception("Failed to execute the GDB command");

        MiResponse response = ParseResult(result, true, false);
        string status = response == null ? null : response.RecordClass;
        // Only a "done" record that carries a results tuple yields a size; a missing "value" gives
        // -1.
        if (status == "done")
        {
            MiTuple tuple = response == null ? null : response.Results;
            if (tuple != null)
                return tuple.GetInt("value", -1);
        }

        // Without throwOnError, every failure path returns -1.
        if (!throwOnError)
            return -1;

        // A null response, or "done" without results, means the output could not be read; any
        // other record class is reported as a GDB error.
        if (response == null || response.RecordClass == "done")
            throw new Exception("Failed to parse GDB output");
        throw new Exception("GDB error: " + response.RecordClass);
    }

    public PrimitiveTypeSizes PrimitiveTypes
    {
        get
        {
            // Failures are never cached, because the early returns hand back fresh empty instances
            // without setting state, so a later call queries again.
            if (state != null)
                return state;

            if (IsGdbTerminated)
                return new PrimitiveTypeSizes();

            PrimitiveTypeSizes types = new PrimitiveTypeSizes();
            int pointerSize;
            types.PointerSize = pointerSize = GetTypeSize("void *", false);
            // The pointer and int sizes act as gates: if either fails, the remaining types are not
            // queried.
            if (pointerSize == -1)
                return new PrimitiveTypeSizes();

            types.IntSize = GetTypeSize("int", false);
            if (types.IntSize < 0)
                return new PrimitiveTypeSizes();

            types.ShortSize = GetTypeSize("short", false);
            types.LongSize = GetTypeSize("long", false);
            types.LongLongSize = GetTypeSize("long long", false);
            types.CharSize = GetTypeSize("char", false);
            types.WCharSize = GetTypeSize("wchar_t", false);
            types.FloatSize = GetTypeSize("float", false);
            types.DoubleSize = GetTypeSize("double", false);
            types.LongDoubleSize = GetTypeSize("long double", false);

            // A two-byte wchar_t makes GDB decode wide strings as UTF-16.
            if (types.WCharSize == 2)
                ExecuteMi("-gdb-set target-wide-charset UTF-16", default(CommandOptions2));

            state = types;
            return state;
        }
    }

    public IDisposable EnterContext(CommandOptions2 lockPolicy)
    {
        lock (LastResult)
        {
            // Disposing the returned object runs ReleaseCommandOptions.
            activeContext = lockPolicy;
            lockOwnerThreadId = Thread.CurrentThread.ManagedThreadId;
            return new ActionDisposable(new Action(ReleaseCommandOptions));
        }
    }

    private CommandOptions2 GetCurrentContext(CommandOptions2 defaultPolicy = default(CommandOptions2))
    {
        // An explicitly specified policy wins. Otherwise the stored one applies only on the owning
        // thread, and other threads get the unspecified default.
        if (defaultPolicy.IsSpecified)
            return defaultPolicy;

        lock (LastResult)
        {
            if (lockOwnerThreadId == Thread.CurrentThread.ManagedThreadId)
                return activeContext;
        }

        return defaultPolicy;
    }

    public VariableObject RunCommandByKind(string expression, int threadId, int frame, out string error, string name = null)
    {
        return CreateVariable(expression, ResponseSession.DebugThread.FromThreadId(threadId), frame, out error, name);
    }

    public VariableObject RunCommandByType(string expression, RegisterRef thread, int frame, out string error, string name = null)
    {
        return CreateVariable(expression, ResponseSession.DebugThread.FromThreadRef(thread), frame, out error, name);
    }
}
