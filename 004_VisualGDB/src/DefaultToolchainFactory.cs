/*
 * Builds a CustomToolchain for a default toolchain on a remote Unix machine. One flag picks either
 * the GCC or the Clang tool names, the display name, the unique ID and the set of Linux packages
 * to require.
 */
using BSPEngine;
using Microsoft.Win32;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using System;
using System.Management;
using System.ServiceProcess;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Linux_Packages;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

class DefaultToolchainFactory
{
	public static CustomToolchain CreateDefaultToolchain(string providedName, bool useLLVM = false)
	{
		// A null or empty name falls back to "remote machine", giving names such as "Default
		// GCC-based toolchain on remote machine".
		if(string.IsNullOrEmpty(providedName))
			providedName = "remote machine";

		var definition = new ToolchainDefinition(true)
		{
			UniqueID = useLLVM ? "com.dravidor.toolchain.default-llvm" : "com.dravidor.toolchain.default-gcc",
			GCC = useLLVM ? "clang" : "gcc",
			GXX = useLLVM ? "clang++" : "g++",
			GDB = "gdb",
			AR = "ar",
			OBJCOPY = "objcopy",
			Make = "make",
			Name = $"Default {(useLLVM ? "Clang" : "GCC")}-based toolchain on {providedName}",
			SourceDirMapping = new SourceDirMapping() { PathStyle = GDBPathStyle.RemoteUnix },
		};

		// Besides its compiler, the Clang variant also requires LLDB, GDB and make packages.
		if(useLLVM)
			definition.RequiredLinuxPackages = new[] { GdbSettings.ClangPackage, GdbSettings.LldbPackage, GdbSettings.GdbPackage, GdbSettings.MakePackage };
		else
			definition.RequiredLinuxPackages = new[] { GdbSettings.GccPackage, GdbSettings.MakePackage, GdbSettings.GdbPackage };

		// The wrapper reuses the definition's name.
		return new CustomToolchain() { Name = definition.Name, Type = ToolchainType.Custom, Toolchain = definition };
	}
}
