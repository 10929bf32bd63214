/*
 * Declares three output tool windows: the program console, the inline GDB output and the GDBServer
 * console. All three host the same ProgramConsoleControl inside a ControlHost and pass an output
 * image to the base, so each one differs from the others only in its GUID and title.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.VSPackage;

namespace VisualGDB.VSPackage
{
    [Guid("3578D684-2529-43DB-8E3A-E1A3B76271DF")]
    public class ProgramConsoleToolWindow : DefaultControlToolWindow<ControlHost<ProgramConsoleControl>>
    {
        public ProgramConsoleToolWindow()
            : base(ToolWindowImage.Output, "VisualGDB Program Console")
        {
        }
    }

    /// <summary>
    /// The control type is the same as the program console's, so only this GUID tells the shell
    /// that this is a separate window.
    /// </summary>
    [Guid("3C472F55-0DF3-4AF0-96C9-5073F2FC142F")]
    public class VirtualGDBOutputToolWindow : DefaultControlToolWindow<ControlHost<ProgramConsoleControl>>
    {
        public VirtualGDBOutputToolWindow()
            : base(ToolWindowImage.Output, "Inline GDB Output")
        {
        }
    }

    /// <summary>
    /// The GDBServer console is registered in VisualGDBPackage under this GUID, in the same way as
    /// the other two.
    /// </summary>
    [Guid("9CD631AA-39A8-4DF6-9DC1-A328CF9ED88B")]
    public class GDBServerConsoleToolWindow : DefaultControlToolWindow<ControlHost<ProgramConsoleControl>>
    {
        public GDBServerConsoleToolWindow()
            : base(ToolWindowImage.Output, "GDBServer Console")
        {
        }
    }
}
