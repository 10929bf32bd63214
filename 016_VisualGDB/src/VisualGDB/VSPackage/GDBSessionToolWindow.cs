/*
 * Declares further tool window panes, each as a Guid plus a base constructor call with a content
 * factory, an image and a caption. The portable controllers are built from
 * AppHost.Core.GetServices(), and most of them also get GetGenericIde(). The GDB session model
 * also takes the theming engine's common colours. Of the PortableToolWindow panes here, only the
 * GDB session window passes true as the last argument.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{
    [Guid("FF900714-2948-43CE-8D5C-260F0C62CBB7")]
    public class GDBSessionToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>
    {
        /// <summary>
        /// The common colours are read from AppHost.GUIService when the factory runs, not when the
        /// pane is constructed.
        /// </summary>
        public GDBSessionToolWindow()
            : base(() => new VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl(AppHost.Core.GetServices(), GetGenericIde(), AppHost.GUIService.ThemingEngine.CommonColors), ToolWindowImage.Console, "GDB Session", true)
        {
        }
    }

    [Guid("E02D40AC-F8F2-4C79-9B7F-2102C41F8388")]
    public class CombinedConsoleToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>
    {
        /// <summary>
        /// GetGenericIde may return null here; the window then opens with no console manager.
        /// </summary>
        public CombinedConsoleToolWindow()
	        : base(() => new VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl(AppHost.Core.GetServices(), GetGenericIde()?.IDE.GetConnectionManager()), ToolWindowImage.Output, "VisualGDB Output", false)
        {
        }
	}

    /// <summary>
    /// DefaultControlToolWindow takes no factory; the control is named only by the type argument.
    /// </summary>
    [Guid("A3D787D9-1E94-48F1-A569-ADBFDAABA0F4")]
    public class SSHChannelToolWindow : DefaultControlToolWindow<SshChannelToolControl>
    {
        public SSHChannelToolWindow()
            : base(ToolWindowImage.Output, "SSH Console")
        {
        }
    }

    [Guid("C90B62F4-04C4-4828-BBBB-751FDD5ABCFE")]
    public class EmbeddedRegistersToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl>
    {
        public EmbeddedRegistersToolWindow()
            : base(() => new VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl(AppHost.Core.GetServices(), GetGenericIde()), ToolWindowImage.Registers, "Hardware Registers", false)
        {
        }
    }

    /// <summary>
    /// Like the PIO debugger window, the real-time watch control goes through
    /// KeyboardPreviewToolWindow.
    /// </summary>
    [Guid("1CA61259-D8E4-4727-8051-9D93A9A144B6")]
    public class RealTimeWatchToolWindow : KeyboardPreviewToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl>
    {
        public RealTimeWatchToolWindow()
            : base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl(), ToolWindowImage.Chart, "Real-time watch")
        {
        }
    }
}
