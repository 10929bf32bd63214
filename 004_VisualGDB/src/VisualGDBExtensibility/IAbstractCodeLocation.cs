namespace VisualGDBExtensibility
{
    /// <summary>
    /// A code location that a debug session makes for the IDE (IDebugSession.CreateCodeLocation):
    /// its source location, the language of its frame and, where the session knows one, its name.
    /// The IDE's code contexts (016's CodeContext2) report these to the debugger.
    /// </summary>
    public interface IAbstractCodeLocation
    {
        RawSourceLocation Location { get; }

        DebugLanguageInfo Language { get; }

        /// <summary>
        /// Null when the session gives no name; the code context then names the location by its
        /// file and line.
        /// </summary>
        string OptionalName { get; }

        /// <summary>
        /// Whether the other location is in the same function, as the session can tell.
        /// </summary>
        bool IsSameFunction(IAbstractCodeLocation other);
    }
}
