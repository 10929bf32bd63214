/*
 * Declares three tool windows. The diagnostics console and the preprocessor view only fix their
 * control and caption. The memory window derives its caption and memory source from the frame's
 * instance number. It reads that number on OnShow until the frame reports it as a uint. It then
 * titles itself with a one-based count and attaches an accessor from the current debug session if
 * the control has none.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.Add_In.Tool_Windows.WPF;

namespace VisualGDB.VSPackage
{
    [Guid("D5BCD916-7D2A-46A1-8AB7-D492467DC39C")]
    public class CppEngineStatusToolWindow : FrameworkControlToolWindow<ClangIntellISenseDiagnosticsToolControl>
    {
		public CppEngineStatusToolWindow()
			: base(()=>new ClangIntellISenseDiagnosticsToolControl(EditorThemeProvider.Default), ToolWindowImage.Console, "Clang IntelliSense Diagnostics Console")
		{
		}
	}

	
	[Guid("94B2CD1A-16A0-4A14-A062-ED37676338A7")]
	public class AdvancedMemoryToolWindow : FrameworkControlToolWindow<AlviVia.AdvancedMemoryToolControl>
	{
		const string TextPrefix = "Memory";
		const int VSFPROPID_InstanceNum = -5004;
		bool _InstanceQueried;

		public AdvancedMemoryToolWindow()
			: base(()=>new AlviVia.AdvancedMemoryToolControl(EditorThemeProvider.Default), ToolWindowImage.Open, "Memory")
		{
		}

		public override int OnShow(int fShow)
		{
			try
			{
				if (!_InstanceQueried)
				{
					object instanceNum;
					var res = ((IVsWindowFrame)Frame).GetProperty(VSFPROPID_InstanceNum, out instanceNum);
					if (instanceNum is uint)
					{
						// Example: instance number 0 gives the caption "Memory 1".
						this.Caption = TextPrefix + " " + (((uint)instanceNum) + 1);
						_InstanceQueried = true;
						// GetControl(true) builds the control if needed; the accessor is null when
						// no debug session or engine is available.
						if (!GetControl(true).HasAccessor)
							GetControl(true).AttachMemoryAccessor((int)(uint)instanceNum, AppHost.Instance?.debugSession?.CurrentSession?.Engine?.GetMemoryAccessor());
					}
				}
			}
			catch
			{
			}
			// Base processing runs every time, even when the instance query throws.
			return base.OnShow(fShow);
		}
	}

    [Guid("BDEF7319-086F-422E-A187-51B477276E17")]
    public class PreprocessorLensToolWindow : DefaultControlToolWindow<PreprocessorLensHost>
    {
		public PreprocessorLensToolWindow()
		    : base(ToolWindowImage.FileCMake, "Preprocessor Lens")
		{
		}
	}
}
