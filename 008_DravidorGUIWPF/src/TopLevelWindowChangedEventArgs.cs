/*
 * Event data pairing a WPF window with an operation on it; the window is writable, the operation
 * read-only.
 */
using System;
using System.Windows;

namespace Dravidor.GUI.WPF
{
    public class TopLevelWindowChangedEventArgs : EventArgs
    {
        public Window TopLevelWindow;
        public readonly WindowOperation Operation;
        public TopLevelWindowChangedEventArgs(Window topLevelWindow, WindowOperation op)
        {
            TopLevelWindow = topLevelWindow; Operation = op;
        }
    }
}
