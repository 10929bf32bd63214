/*
 * Lets an element be given focus through a single programmatic call.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
    public interface IElementWithFocusHook
    {
        void FocusProgrammatically();
    }
}
