/*
 * Declares a connection context that supplies two read-only label strings, one for the top and one
 * for the bottom.
 */
using System.Windows.Forms;
using VisualGDBExtensibility;
using VisualGDB.GUI.Portable.Common;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.PropertyPages.Debugging;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
    public interface IConnectionContext
    {
        string TopLabel { get; }
        string BottomLabel { get; }
    }

}
