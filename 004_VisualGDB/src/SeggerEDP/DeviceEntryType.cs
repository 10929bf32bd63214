/*
 * Kinds of device entry: chosen from a list, auto-detected, missing or substituted.
 */
namespace SeggerEDP
{
    public enum DeviceEntryType
    {
        FromList,
        AutoOK,
        AutoMissing,
        ManualMissing,
        AutoSubstituted
    }
}
