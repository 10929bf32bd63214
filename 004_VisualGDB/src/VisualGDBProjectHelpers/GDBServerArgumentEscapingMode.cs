/*
 * Chooses the escaping mode for GDB server arguments: Auto, Single or Double.
 */
using System;
using System.Windows.Markup;
using VisualGDBExtensibility;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.GUI.Portable.Common;
using VisualGDB.GUI.Portable.Debugging;

namespace VisualGDBProjectHelpers
{
    public enum GDBServerArgumentEscapingMode
    {
        Auto, Single, Double
    }
}
