/*
 * Lists the kinds of Linux project that can be created or imported, from new applications and
 * libraries to Python, template and unit test projects.
 */
using System.Windows;
using System.Windows.Markup;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using System.Windows.Controls;
using VisualGDB.GUI.Portable.Wizards.Embedded;

namespace VisualGDB.Wizard.Linux
{
    public enum LinuxProjectType
    {
        NewApp,
        NewStaticLibrary,
        NewDynamicLibrary,
        ImportExistingProject,
        ImportCMakeProject,
        Python,
        FromTemplate,
        NewUnitTest
    }
}
