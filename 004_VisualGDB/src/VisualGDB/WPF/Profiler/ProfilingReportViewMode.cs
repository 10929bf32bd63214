/*
 * Chooses how a profiling report is laid out: as a tree from the entry point, as a tree from main,
 * or as a list of all functions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace VisualGDB.WPF.Profiler
{
    public enum ProfilingReportViewMode
    {
        TreeFromEntry,
        TreeFromMain,
        AllFunctions
    }
}
