/*
 * Chooses whether to focus on load, and whether to also select all.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
    public enum AutoFocusMode
    {
        None,
        FocusOnLoad,
        FocusAndSelectAllOnLoad,
    }
}
