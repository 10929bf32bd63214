/*
 * Carries discovered window handles and one chosen handle. Window is writable, so a handler can
 * replace the choice.
 */
using System;

namespace Dravidor.GUI.WPF
{
    public class LocateMainApplicationWindowEventArgs : EventArgs
    {
        public readonly IntPtr[] DiscoveredWindows;
        public IntPtr Window;

        public LocateMainApplicationWindowEventArgs(IntPtr[] discoveredWindows, IntPtr window)
        {
            DiscoveredWindows = discoveredWindows;
            Window = window;
        }
    }
}
