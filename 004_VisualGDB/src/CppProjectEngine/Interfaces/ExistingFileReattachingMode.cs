/*
 * Choices for reattaching existing files: never, always, or when source files change.
 */
namespace CppProjectEngine.Interfaces
{
    public enum ExistingFileReattachingMode
    {
        Never,
        Always,
        WhenSourceFilesChanged
    }
}
