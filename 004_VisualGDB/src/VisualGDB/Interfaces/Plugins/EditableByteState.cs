/*
 * Status of each byte in a memory read operation's ByteStates array.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public enum EditableByteState
    {
        Loading,
        Inaccessible,
        Changed,
        Normal,
        Missing,
        Blank
    }
}
