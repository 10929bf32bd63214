namespace VisualGDB.Backend.LinuxProfiler.CoverageReportReader
{
    /// <summary>
    /// A function of a coverage report, listed on the line that declares it.
    /// </summary>
    public interface IFunctionEntry
    {
    }
}
