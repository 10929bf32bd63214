using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using VisualGDB.Profiler;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.Managed;
using ZalmeZa.Misc;
using ZalmeZa.GUI.Common;
using ZalmeZa.WPF.Plugins.Profiler;

namespace VisualGDB.WPF.Profiler
{
    /// <summary>
    /// TreeFromEntry is zero and therefore the default view.
    /// </summary>
    public enum ProfilingReportViewMode
    {
        TreeFromEntry,
        TreeFromMain,
        AllFunctions
    }
}
