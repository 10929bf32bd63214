/*
 * An exception type that adds nothing to Exception beyond a constructor taking only a message.
 */
using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class AdvancedEditorLayoutOrderException : Exception
    {
        public AdvancedEditorLayoutOrderException(string message)
            : base(message)
        {
        }
    }
}
