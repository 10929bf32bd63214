/*
 * Holds two public, mutable disassembly-view preference fields, defaulting to true and 1.
 */
using System.Windows.Controls;
using System.Windows.Forms;

namespace ZalmeZa.Debugging
{
    [ClassLabel("Debugger\\Disassembly")]
    public class DisassemblyViewPreferences
    {
        public bool ShowAutomatically = true;
        public int RegisterSearchDistance = 1;
    }
}
