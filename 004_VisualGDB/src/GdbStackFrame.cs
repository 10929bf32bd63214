using System;
using System.Collections;
using System.Collections.Generic;
using VisualGDBExtensibility;

/// <summary>
/// A frame of a thread's call stack in a GDB session, as the debug engine shows it.
/// </summary>
public class GdbStackFrame : IStackFrame
{
    /// <summary>
    /// GDB debugs C and C++ here; the IDE's C++ language GUID picks its expression services.
    /// </summary>
    static readonly DebugLanguageInfo CppLanguage = new DebugLanguageInfo("C++", new Guid("3A12D0B7-C26C-11D0-B442-00A0244A1DD2"));

    readonly GdbSession2 _Session;
    readonly int _ThreadId;
    readonly GdbDebugger.StackFrame2 _Frame;

    public GdbStackFrame(GdbSession2 session, int threadId, GdbDebugger.StackFrame2 frame)
    {
        _Session = session;
        _ThreadId = threadId;
        _Frame = frame;
    }

    /// <summary>
    /// The frames of a thread, innermost first, with their argument values; null when GDB cannot
    /// list them.
    /// </summary>
    public static GdbStackFrame[] ListFrames(GdbSession2 session, int threadId, int count = -1, int firstFrame = 0)
    {
        GdbDebugger.StackFrame2[] frames = session.GetStackFrames(threadId, true, true, count, firstFrame);
        if (frames == null)
            return null;
        List<GdbStackFrame> result = new List<GdbStackFrame>();
        foreach (var frame in frames)
            if (frame != null)
                result.Add(new GdbStackFrame(session, threadId, frame));
        return result.ToArray();
    }

    public int ThreadID => _ThreadId;
    public int Level => _Frame.Level;
    public ulong Address => _Frame.Address;
    public string FunctionName => _Frame.FunctionName;
    public RawSourceLocation FileAndLine => new RawSourceLocation(new RawSourceFilePath(_Frame.FullName), _Frame.LineNumber);
    public string ModuleName => _Frame.Library?.Name ?? _Frame.FromLibrary;
    public IDebugModule OptionalModule => _Frame.Library;
    public bool IsPseudoFrame => _Frame.Level < 0;

    public string BuildArgumentsHint(bool withNames, bool withValues)
    {
        if (_Frame.Arguments == null || (!withNames && !withValues))
            return "";
        List<string> parts = new List<string>();
        foreach (var argument in _Frame.Arguments)
        {
            if (withNames && withValues && argument.Value != null)
                parts.Add(argument.Name + " = " + argument.Value);
            else if (withNames)
                parts.Add(argument.Name);
            else
                parts.Add(argument.Value ?? "?");
        }
        return string.Join(", ", parts);
    }

    public DebugLanguageInfo GetLanguageNameAndGUID()
    {
        return CppLanguage;
    }

    public IEnumerable GetLocals()
    {
        return CreateExpressionEvaluator().GetLocals();
    }

    /// <summary>
    /// Evaluates expressions in this frame.
    /// </summary>
    public ProgramExpressionEvaluator CreateExpressionEvaluator()
    {
        return new ProgramExpressionEvaluator(_Session, _ThreadId, _Frame.Level);
    }

    public override string ToString()
    {
        return _Frame.ToString();
    }
}
