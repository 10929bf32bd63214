/*
 * Holds one read-only string key under a static property, used as the identifier for the default
 * file-system accessor.
 */
namespace Dravidor.GUI.WPF.FilesAndLists
{
    public static class FSAccessorKeys
    {
        public static string DefaultAccessor { get; } = "com.dravidor.fsaccessor.default";
    }
}
