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
using System.ComponentModel.Composition;
using ZalmeZa.Workflows.VisualStudio;
using ZalmeZa.TargetManager;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// Invalid is zero, so an unset mount mode is detectable.
    /// </summary>
    public enum MountMode
    {
        Invalid,
        SharedWindowsDirectory,
        SharedUnixDirectory,
        UserProvidedMount
    }
}
