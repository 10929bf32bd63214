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
using VisualGDB.ExpressionEvaluator;
using VisualGDB.Expressions.TreeAnalysis;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// Each slot is a struct field, so a copy of the struct keeps its own set of these actions.
    /// </summary>
    public struct AndroidCustomActions
    {
        public CommandLineAction PreBuildAction;
        public CommandLineAction PostNDKAction;
        public CommandLineAction PostBuildAction;
        public CommandLineAction PostCleanAction;
    }
}
