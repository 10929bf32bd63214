/*
 * Describes one structure field shown on an object's node and its summary.
 */
using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    public struct PromotedField
    {
        public string FieldName;
        public string UserFriendlyName;
        public bool UsedInSummaryLine;
        public string SpecialRole;
    }
}
