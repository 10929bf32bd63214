/*
 * Image kinds for a common message box, with None as the zero value.
 */
namespace Dravidor.GUI.Portable.Dialogs
{
    public enum CommonMessageBoxImageType
    {
        None,
        Info,
        Question,
        Warning,
        Error,
        Hint,
    }
}
