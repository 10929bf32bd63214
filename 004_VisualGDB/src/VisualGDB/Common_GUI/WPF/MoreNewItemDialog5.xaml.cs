/*
 * Declares two enums: the three stages of an intro window, and four states for an MSBuild
 * directory, either relative or absolute and then cached, mapped or missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VisualGDBExtensibility;
using System.CodeDom.Compiler;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Media.Effects;
using VisualGDB.DeviceSupport.BSP;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages;
using System.Windows.Forms;
using System.IO.Ports;
using System.Web;
using System.Windows.Forms.Integration;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Start is 0, so a default value means Start.
    /// </summary>
    public enum IntroWindowMode
    {
        Start,
        Continue,
        Done,
    }

    /// <summary>
    /// Relative is 0, so a default value is treated as Relative.
    /// </summary>
    public enum MSBuildDirectoryState
    {
        Relative,
        AbsoluteCached,
        AbsoluteMapped,
        AbsoluteMissing,
    }
}
