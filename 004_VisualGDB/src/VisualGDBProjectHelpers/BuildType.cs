using ZalmeZa.Commands;
using ZalmeZa.Managed;
using VisualGDB.GUI.Wizards;
using ZalmeZa.Workflows.VisualStudio;
using ZalmeZa.Extensibility;
using VisualGDB.GUI.Portable.Builds;
using ZalmeZa.Misc;
using VisualGDB.GUI.Wpf.Interfaces;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// LocalWin32 is zero and therefore the default.
    /// </summary>
    public enum BuildType
    {
        LocalWin32,
        RemoteUnix,
        RemoteKEXT,
        Android,
        FullCustom
    }
}
