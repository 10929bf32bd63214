/*
 * Adds the macros and include directories from ToolFlags to a RawGCCSpecs object, rewriting
 * sysroot-relative include paths with a caller-supplied prefix expression.
 */
using BSPEngine;
using CppProjectEngine.Reconstructed;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using Microsoft.Win32;
using System;
using System.Management;
using System.ServiceProcess;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

public static class ToolFlagsGccSpecExtensions
{
	public static void CopyToolFlags(this RawGCCSpecs rawSpecs, ToolFlags toolFlags, string sysrootExpression = null)
	{
		// A null toolFlags or a null list is skipped, leaving rawSpecs unchanged.
		if (toolFlags?.PreprocessorMacros != null)
		{
			foreach (var macro in toolFlags.PreprocessorMacros)
			{
				rawSpecs.PreprocessorMacros.Add(CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(macro, false));
			}
		}

		if (toolFlags?.IncludeDirectories != null)
		{
			foreach (var dir in toolFlags.IncludeDirectories)
			{
				if(dir.StartsWith("="))
				{
					// For example, "=/usr/include" with sysrootExpression "S" becomes
					// "S/usr/include". With a null expression, only the remainder is added.
					rawSpecs.RawIncludeDirs.Add(sysrootExpression + dir.Substring(1));
				}
				else if(dir.StartsWith("${CMAKE_SYSROOT}"))
				{
					// 16 is the length of "${CMAKE_SYSROOT}", so only the path after that marker
					// is kept.
					rawSpecs.RawIncludeDirs.Add(sysrootExpression + dir.Substring(16));
				}
				else
					rawSpecs.RawIncludeDirs.Add(dir);
			}
		}
	}
}
