/*
 * Holds one relative path for a virtual file snapshot.
 */
namespace BSPEngine
{
    public struct VirtualFileSnapshot
    {
        public string RelativePath;
    }
}
