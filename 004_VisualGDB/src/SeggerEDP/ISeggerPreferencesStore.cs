/*
 * Stores one preference: a directory path, read and written through its property.
 */
namespace SeggerEDP
{
    interface ISeggerPreferencesStore
    {
        string JLinkDirectory { get; set; }
    }
}
