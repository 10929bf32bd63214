/*
 * Groups four command-line actions for Android projects. They are named for the points before the
 * build, after the NDK step, after the build and after a clean.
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
    public struct AndroidCustomActions
    {
        public CommandLineAction PreBuildAction;
        public CommandLineAction PostNDKAction;
        public CommandLineAction PostBuildAction;
        public CommandLineAction PostCleanAction;
    }
}
