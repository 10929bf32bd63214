/*
 * Lists four focus roles, including a target variant that also selects all.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
    public enum AdvancedFocusRole
    {
        None,
        FocusTarget,
        FocusInitiator,
        FocusTargetWithSelectAll,
    }
}
