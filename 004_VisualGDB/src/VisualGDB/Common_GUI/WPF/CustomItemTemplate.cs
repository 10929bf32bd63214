using System;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// An entry of the Add New Item window that its project creates itself (a unit test
    /// executable): the handler gets the window's result.
    /// </summary>
    public class CustomItemTemplate
    {
        public readonly Action<AddNewProjectItemWindow.RunResult> Handler;

        public CustomItemTemplate(Action<AddNewProjectItemWindow.RunResult> handler)
        {
            Handler = handler;
        }
    }
}
