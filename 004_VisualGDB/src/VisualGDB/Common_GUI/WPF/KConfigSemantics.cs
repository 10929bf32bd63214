/*
 * KConfig handling variants: Default plus two framework-specific modes.
 */
namespace VisualGDB.Common_GUI.WPF
{
    public enum KConfigSemantics
    {
        Default,
        ESPIDF,
        NRFConnect
    }
}
