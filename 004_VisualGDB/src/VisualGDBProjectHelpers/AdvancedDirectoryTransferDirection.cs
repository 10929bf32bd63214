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
using System.ServiceProcess;
using ZalmeZa.Windows;
using Microsoft.Win32;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// Outgoing is zero and therefore the default direction.
    /// </summary>
    public enum AdvancedDirectoryTransferDirection
    {
        Outgoing,
        Incoming
    }
}
