/*
 * Defines a live profiling tool window whose control is built through its parameterless
 * constructor.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.VSPackage;

namespace VisualGDB.VSPackage
{
    [Guid("7D4A5C7B-2258-43BE-8984-DA9C301D6A70")]
    public class ProfilerToolWindow : DefaultControlToolWindow<ProfilerModel>
    {
		public ProfilerToolWindow()
		    : base(ToolWindowImage.Find, "Live Profiling")
		{
		}
	}

}
