/*
 * Lists the embedded project kinds, both new and imported, and the build subsystem that a new
 * embedded project uses: MSBuild, Make or CMake.
 */
using System.Windows;
using System.Windows.Markup;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Portable.Embedded
{
    public enum EmbeddedProjectType
    {
        NewELF,
        NewStaticLibrary,
        ImportWithCustomBuild,
        ImportIntoNewMakefile,
        FromTemplate,
        Imported3rdParty,
        ImportCMake
    }

    public enum NewEmbeddedProjectSubsystem
    {
        MSBuild,
        Make,
        CMake
    }
}
