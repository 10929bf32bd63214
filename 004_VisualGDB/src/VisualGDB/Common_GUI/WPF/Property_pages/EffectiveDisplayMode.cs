/*
 * Lists the data display modes: text, hex, or both at once.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
    public enum EffectiveDisplayMode
    {
        Text,
        Hex,
        Both,
    }
}
