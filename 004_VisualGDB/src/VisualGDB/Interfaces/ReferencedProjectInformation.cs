/*
 * Holds three path strings for a referenced project: its settings file, its test container file
 * and its target path.
 */
using ZalmeZa.Commands;

namespace VisualGDB.Interfaces
{
    public struct ReferencedProjectInformation
    {
        public string VGDBSettingsFile;
        public string TestContainerFile;
        public string TargetPath;
    }
}
