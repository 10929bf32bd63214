using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    /// <summary>
    /// Raised when the user asks to edit a list value in a dialog: Text holds the current value,
    /// and a handler replaces it with the edited one.
    /// </summary>
    public class EditListEventArgs : EventArgs
    {
        public string Text;
    }
}
