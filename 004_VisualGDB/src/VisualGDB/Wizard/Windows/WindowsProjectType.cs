/*
 * Lists the Windows project kinds: new applications and libraries, imported projects, and Python
 * modules.
 */
using System.Windows.Controls;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Windows
{
    public enum WindowsProjectType
    {
        NewApp, NewStaticLibrary, NewDynamicLibrary, ImportExistingProject, PythonModule
    }
}
