/*
 * Declares a terminal window hosted through the portable path with keyboard preview on. Its model
 * gets core services and the generic IDE service, which is null when the add-in is not available.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.VSPackage;
using GardaTec.Terminal.LowLevel;

namespace VisualGDB.VSPackage
{
    [Guid("C043A459-3151-4981-ACEF-BD3C942B71B2")]
    public class RawTerminalToolWindow : PortableToolWindow<LowLevelTerminalToolControl.ModelImpl>
    {
        public RawTerminalToolWindow() : base(DoCreateWindow, ToolWindowImage.Stop, "Smart Terminal", true)
        {
        }
        private static LowLevelTerminalToolControl.ModelImpl DoCreateWindow()
		{
            return new LowLevelTerminalToolControl.ModelImpl(AppHost.Core.GetServices(), GetGenericIde(), null, null, null);
		}
    }
}
