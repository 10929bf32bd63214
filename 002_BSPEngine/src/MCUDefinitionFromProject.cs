/*
 * Pairs an MCU definition with a virtual folder structure from a project.
 */
namespace BSPEngine
{
    public struct MCUDefinitionFromProject
    {
        public MCU MCU;
        public ImportedExternalProject.VirtualDirectory VirtualFolderStructure;
    }
}
