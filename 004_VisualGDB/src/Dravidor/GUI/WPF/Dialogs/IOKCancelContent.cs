/*
 * OK/Cancel dialog content that gives a window title and a Validate method.
 */
namespace Dravidor.GUI.WPF.Dialogs
{
    public interface IOKCancelContent
    {
        string WindowTitle { get; }
        void Validate();
    }
}
