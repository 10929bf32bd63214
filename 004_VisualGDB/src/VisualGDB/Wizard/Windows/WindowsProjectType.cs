using System.Windows.Controls;
using ZalmeZa.Extensibility;
using ZalmeZa.GUI.Portable;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.Misc;
using VisualGDB.GUI.Portable.PropertyPages.Wizards;
using VisualGDB.GUI.Portable.PropertyPages.Windows;
using VisualGDBExtensibility;
using VisualGDB.GUI.Windows;
using ZalmeZa.GUI.Common;
using VisualGDB.GUI.Portable.Examples;
using ZalmeZa.GUI.Portable.Common;
using VisualGDB.GUI.Portable.Windows.WindowsProjectType;
using VisualGDB.GUI.Wizards;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Windows
{
    /// <summary>
    /// NewApp is zero. Saved numeric values depend on the order of these members.
    /// </summary>
    public enum WindowsProjectType
    {
        NewApp, NewStaticLibrary, NewDynamicLibrary, ImportExistingProject, PythonModule
    }
}
