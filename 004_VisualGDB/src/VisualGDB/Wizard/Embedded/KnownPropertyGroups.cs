/*
 * Build systems for a new embedded project, and the ways to create or import one.
 */
namespace VisualGDB.Wizard.Embedded
{
    public enum NewEmbeddedProjectSubsystem
    {
        MSBuild,
        Make,
        CMake
    }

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
}
