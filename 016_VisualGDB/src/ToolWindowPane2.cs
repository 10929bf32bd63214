using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.AttachedProperties;
using System;
using System.Runtime.Versioning;

internal class ToolWindowPane2<_ControlClass, _WindowClass, _ActivationReasonEnum> : ToolWindowController<ToolWindowHost<_ControlClass>, _WindowClass, _ActivationReasonEnum> where _ControlClass : class, GardaTec.IPortableToolWindow where _WindowClass : ControlToolWindowBase<ToolWindowHost<_ControlClass>>
{
	/// <summary>
	/// Flag a decides the base constructor's boolean; flag c enables the pane immediately.
	/// </summary>
	public ToolWindowPane2(ActivationService cp, VisualGDB.VSPackage.VisualGDBPackageCommon package, Nullable<CommandGroup> reposition, ic2 flags = ic2.d)
		:base(cp, package, reposition, (flags & ic2.a) != 0)
	{
		if ((flags & ic2.c) != 0)
			Enable();
	}
}
