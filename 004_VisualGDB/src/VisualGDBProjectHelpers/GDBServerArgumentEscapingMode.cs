using System;
using System.Windows.Markup;
using ZalmeZa.GUI.Portable;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.Misc;
using VisualGDBExtensibility;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.GUI.Portable.Common;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.PropertyPages.Common;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// Auto is zero and therefore the default escaping mode.
    /// </summary>
    public enum GDBServerArgumentEscapingMode
    {
        Auto, Single, Double
    }
}
