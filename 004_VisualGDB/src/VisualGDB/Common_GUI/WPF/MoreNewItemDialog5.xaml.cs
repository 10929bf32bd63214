using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VisualGDBExtensibility;
using System.CodeDom.Compiler;
using VisualGDB.Utils;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Media.Effects;
using VisualGDBExtensibility.VSIntegration;
using VisualGDB.DeviceSupport.BSP;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Dialogs;
using VisualGDB.VSIntegration.LaunchHelpers;
using VisualGDB.VSIntegration;
using System.Windows.Forms;
using System.IO.Ports;
using VisualGDB.VSIntegration.LaunchHelpers.CompilerDefinitions;
using VisualGDBExtensibility.ServerSettings;
using System.Web;
using VisualGDB.VSIntegration.GUI;
using talnenex.Messages;
using System.Windows.Forms.Integration;
using VisualGDBExtensibility.Secrets;
using VisualGDB.VSIntegration.Toolchains;
using VisualGDBExtensibility.SmartConfigurators;
using VisualGDBExpressions;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Start is the default (zero) value of this enum.
    /// </summary>
    public enum IntroWindowMode
    {
        Start,
        Continue,
        Done,
    }

    /// <summary>
    /// Only Relative has no absolute path; the three Absolute states tell apart a cached, a mapped
    /// and a missing directory.
    /// </summary>
    public enum MSBuildDirectoryState
    {
        Relative,
        AbsoluteCached,
        AbsoluteMapped,
        AbsoluteMissing,
    }
}
