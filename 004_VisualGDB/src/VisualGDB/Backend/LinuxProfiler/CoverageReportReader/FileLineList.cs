namespace VisualGDB.Backend.LinuxProfiler.CoverageReportReader
{
    /// <summary>
    /// The coverage of one source file: one entry per line, indexed by the zero-based line number.
    /// </summary>
    public class FileLineList
    {
        public string FilePath;
        public LineEntry[] Lines;
    }
}
