using System;
using System.Threading;

public partial class GdbSession2 : GdbSession
{
    public int GetTypeSize(string typeName, bool throwOnError = false)
    {
        // Backslashes are doubled before quotes are escaped, so the added quote escapes are not
        // doubled again; the name sits inside a quoted MI string.
        string escapedName = (typeName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        CommandResult result = p6("-data-evaluate-expression \"sizeof(" + escapedName + ")\"", default(CommandOptions2));
        if (result == null && throwOnError)
            throw new oz3();

        MiResponse response = r(result, true, false);
        string status = response == null ? null : response.b;
        if (status == "done")
        {
            MiTuple tuple = response == null ? null : response.a;
            if (tuple != null)
                return tuple.f("value", -1);
        }

        if (!throwOnError)
            return -1;

        if (response == null || response.b == "done")
            throw new Exception("Failed to parse GDB output");
        throw new Exception("GDB error: " + response.b);
    }

    public SessionState PrimitiveTypes
    {
        get
        {
            if (state != null)
                return state;

            // While l1 is set, an empty state is returned and nothing is cached, so a later read
            // queries the debugger again.
            if (((ResponseSession)this).l1)
                return new SessionState();

            SessionState types = new SessionState();
            int pointerSize;
            types.h = pointerSize = GetTypeSize("void *", false);
            // A failed pointer or int size returns an empty state without caching, so the sizes
            // are retried on the next read.
            if (pointerSize == -1)
                return new SessionState();

            types.i = GetTypeSize("int", false);
            if (types.i < 0)
                return new SessionState();

            // The remaining sizes are kept even when they are -1, meaning the debugger could not
            // evaluate that type.
            types.f = GetTypeSize("short", false);
            types.d = GetTypeSize("long", false);
            types.c = GetTypeSize("long long", false);
            types.j = GetTypeSize("char", false);
            types.a = GetTypeSize("wchar_t", false);
            types.b = GetTypeSize("float", false);
            types.g = GetTypeSize("double", false);
            types.e = GetTypeSize("long double", false);

            // With a 2-byte wchar_t, the target wide charset is set to UTF-16 so wide strings
            // decode correctly.
            if (types.a == 2)
                p6("-gdb-set target-wide-charset UTF-16", default(CommandOptions2));

            state = types;
            return state;
        }
    }

    public IDisposable EnterContext(CommandOptions2 lockPolicy)
    {
        lock (LastResult)
        {
            activeContext = lockPolicy;
            lockOwnerThreadId = Thread.CurrentThread.ManagedThreadId;
            return new ActionDisposable(new Action(s3));
        }
    }

    private CommandOptions2 GetCurrentContext(CommandOptions2 defaultPolicy = default(CommandOptions2))
    {
        if (defaultPolicy.i)
            return defaultPolicy;

        lock (LastResult)
        {
            // The stored context applies only to the thread that entered it; any other thread gets
            // the default policy.
            if (lockOwnerThreadId == Thread.CurrentThread.ManagedThreadId)
                return activeContext;
        }

        return defaultPolicy;
    }

    public VariableObject RunCommandByKind(string expression, int threadId, int frame, out string error, string name = null)
    {
        return CreateVariable(expression, ResponseSession.DebugThread.b(threadId), frame, out error, name);
    }

    public VariableObject RunCommandByType(string expression, RegisterRef thread, int frame, out string error, string name = null)
    {
        return CreateVariable(expression, ResponseSession.DebugThread.a(thread), frame, out error, name);
    }
}
