/*
 * Selects whether X11 is local, remote or disabled.
 */
using VisualGDB.GUI.Portable.Common;
using System.Xml.Serialization;
using VisualGDB.Backend;

namespace VisualGDBProjectHelpers
{
    public enum X11Mode
    {
        Local,
        Remote,
        Disabled
    }
}
