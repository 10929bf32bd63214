/*
 * Either turns off the window order workaround or selects its Win32 form.
 */
namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{
    public enum WindowOrderWorkaroundMode
    {
        None,
        Win32,
    }
}
