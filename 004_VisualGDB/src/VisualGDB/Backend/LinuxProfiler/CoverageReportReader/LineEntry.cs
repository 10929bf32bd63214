namespace VisualGDB.Backend.LinuxProfiler.CoverageReportReader
{
    /// <summary>
    /// The coverage of one source line: how many times it ran (-1 for a line with no code), the live
    /// highlighting that follows its hits while the program runs (if any), and the functions that are
    /// declared on it.
    /// </summary>
    public struct LineEntry
    {
        public long Runs;
        public IDynamicHighlightedLine OptionalDynamicLine;
        public IFunctionEntry[] DeclaredFunctions;
    }
}
