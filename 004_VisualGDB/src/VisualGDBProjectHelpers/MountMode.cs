/*
 * Lists the ways a directory can be mounted: a shared Windows directory, a shared Unix directory,
 * or a mount the user provides.
 */
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualGDB.GUI.Portable.Common;
using System.ComponentModel.Composition;

namespace VisualGDBProjectHelpers
{
    public enum MountMode
    {
        /// <summary>
        /// Invalid is value 0, so an unset MountMode field reads as Invalid.
        /// </summary>
        Invalid,
        SharedWindowsDirectory,
        SharedUnixDirectory,
        UserProvidedMount
    }
}
