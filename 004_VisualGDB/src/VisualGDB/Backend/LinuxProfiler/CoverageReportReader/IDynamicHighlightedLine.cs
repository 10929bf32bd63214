using System.ComponentModel;

namespace VisualGDB.Backend.LinuxProfiler.CoverageReportReader
{
    /// <summary>
    /// A source line whose coverage highlighting changes while the program runs.
    /// </summary>
    public interface IDynamicHighlightedLine : INotifyPropertyChanged
    {
    }
}
