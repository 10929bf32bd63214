using System.Collections;

namespace VisualGDBExtensibility
{
    /// <summary>
    /// One frame of a thread's call stack as a debug session reports it.
    /// </summary>
    public interface IStackFrame
    {
        /// <summary>
        /// Zero for the innermost frame; -1 for a frame that stands for no real stack level.
        /// </summary>
        int Level { get; }
        ulong Address { get; }
        /// <summary>
        /// Null when the function is not known.
        /// </summary>
        string FunctionName { get; }
        RawSourceLocation FileAndLine { get; }
        /// <summary>
        /// The library or program file the frame is in; null when unknown.
        /// </summary>
        string ModuleName { get; }
        IDebugModule OptionalModule { get; }
        /// <summary>
        /// A frame that the session made up (no real frame of the target).
        /// </summary>
        bool IsPseudoFrame { get; }

        /// <summary>
        /// The function's arguments for the call stack view, with their names, their values or
        /// both ("a = 20, b = 22"); empty when neither is asked for or nothing is known.
        /// </summary>
        string BuildArgumentsHint(bool withNames, bool withValues);

        DebugLanguageInfo GetLanguageNameAndGUID();

        /// <summary>
        /// The frame's local variables and arguments as VisualGDBExpressions.IExpression nodes, or
        /// null when the session cannot list them.
        /// </summary>
        IEnumerable GetLocals();
    }
}
