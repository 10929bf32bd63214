/*
 * Indexes the icons for custom actions, where None is zero and each following member takes the
 * next integer.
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
    public enum CustomActionIconIndex
    {
        None,
        /// <summary>
        /// For example, CommandLine is 1 and Properties, the ninth member, is 8.
        /// </summary>
        CommandLine, UpFile, UpDir, DownFile, DownDir, UpDownFile, UpDownDir, Properties
    }
}
