/*
 * A tool window controller whose window content is a ToolWindowHost wrapping the given portable
 * control type. ToolWindowFlags passed at construction choose the base's boolean and whether the
 * pane starts enabled.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.AttachedProperties;
using System;
using System.Runtime.Versioning;

internal class ToolWindowPane2<_ControlClass, _WindowClass, _ActivationReasonEnum> : ToolWindowController<ToolWindowHost<_ControlClass>, _WindowClass, _ActivationReasonEnum> where _ControlClass : class, GardaTec.IPortableToolWindow where _WindowClass : ControlToolWindowBase<ToolWindowHost<_ControlClass>>
{
	/// <summary>
	/// EnableProjectFilterByDefault decides the base constructor's boolean; EnableCallStackFilterByDefault
	/// enables the pane immediately.
	/// </summary>
	public ToolWindowPane2(ActivationService cp, VisualGDB.VSPackage.VisualGDBPackageCommon package, Nullable<CommandGroup> reposition, ToolWindowFlags flags = ToolWindowFlags.DefaultFlags)
		:base(cp, package, reposition, (flags & ToolWindowFlags.EnableProjectFilterByDefault) != 0)
	{
		// The bits are tested one at a time, so the default argument enables the pane only if
		// DefaultFlags contains this bit.
		if ((flags & ToolWindowFlags.EnableCallStackFilterByDefault) != 0)
			Enable();
	}
}
