/*
 * Lists the ways to break into a running inferior, from the default method to a custom one.
 */
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualGDB.GUI.Portable.Common;

namespace VisualGDBProjectHelpers
{
    public enum InferiorBreakMode
    {
        Default, Interrupt, Win32, CtrlC, Custom
    }
}
