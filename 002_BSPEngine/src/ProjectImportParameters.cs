/*
 * Holds the project file path passed to a project import.
 */
namespace BSPEngine
{
    public struct ProjectImportParameters
    {
        public string ProjectFile;
    }
}
