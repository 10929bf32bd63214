/*
 * Names the two directions of an advanced directory transfer.
 */
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualGDB.GUI.Portable.Common;
using System.ServiceProcess;
using Microsoft.Win32;

namespace VisualGDBProjectHelpers
{
    public enum AdvancedDirectoryTransferDirection
    {
        /// <summary>
        /// Outgoing is value 0, so an unset field of this type reads as Outgoing.
        /// </summary>
        Outgoing,
        Incoming
    }
}
