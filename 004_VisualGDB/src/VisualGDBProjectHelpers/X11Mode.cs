using System.Sockets;
using ZalmeZa.Common;
using ZalmeZa.Extensibility;
using ZalmeZa.Linux;
using ZalmeZa.Managed;
using ZalmeZa.Misc;
using VisualGDB.GUI.Portable.Common;
using VisualGDB.GUI.Wpf.PackageManagement;
using System.Xml.Serialization;
using VisualGDB.Backend;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// Local is zero, so X11 defaults to Local rather than Disabled.
    /// </summary>
    public enum X11Mode
    {
        Local,
        Remote,
        Disabled
    }
}
