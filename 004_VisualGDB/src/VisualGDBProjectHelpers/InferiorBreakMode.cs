using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Farm;
using ZalmeZa.Commands;
using ZalmeZa.Extensibility;
using ZalmeZa.GUI.Common;
using ZalmeZa.GUI.Portable;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.Managed;
using ZalmeZa.Misc;
using VisualGDB.GUI.Wpf;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers.GUI;
using VisualGDB.GUI.Portable.Common;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// Default is zero. Custom is listed apart from the fixed ways of interrupting.
    /// </summary>
    public enum InferiorBreakMode
    {
        Default, Interrupt, Win32, CtrlC, Custom
    }
}
