using System;
using System.Linq;
using BSPEngine;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB.Backend;

/// <summary>
/// The toolchain test of an embedded project (the device's flags applied, see ConfigurationResult)
/// and the Keil CPU flags it applies; these helpers need no project.
/// </summary>
internal partial class BspContext
{
	internal static ConfigurationResult.ProbeState RunToolchainTest(ConfigureOptions options, string[] extraFlags, LoadedBSP.ConfiguredMCU mcu)
	{
		if (options.AdditionalTargetPreparation != null)
			throw new Exception("Internal error: embedded toolchain tester does not support additional target preparation.");

		using (var tester = new ConfigurationResult(options.Toolchain, options.Flags, extraFlags, options.WorkingDirectory, options.Environment, mcu, options.SkipLinking))
		{
			// An explicit language runs a single spec query. Auto runs the full detection and
			// combines the results.
			if (options.Language != ProbeLanguage.Auto)
				return new ConfigurationResult.ProbeState { RawSpecs = tester.GetRawGccSpecs(options.Language == ProbeLanguage.Cpp ? "c++" : "c") };

			return CompilerSpecsProvider.RunToolchainTestAction<ConfigurationResult.ProbeState>(new ItemizedAction<ConfigurationResult.ProbeState>(tester.DetectToolchain), ConfigurationResult.CombinedSpecs);
		}
	}

	public static void ApplyKeilCpuFlags(ToolFlags flags, MCU mcu, KeilExtension keilExtension, ToolchainSubtype toolchainSubtype)
	{
		if(keilExtension != null)
		{
			var keilCPUType = KnownDataFiles.KeilCPUTypes.Value?.FirstOrDefault(c => c.ID == keilExtension.CPUType);
			if (keilCPUType != null)
			{
				// ARMClassic gets the classic flags in the common flags. ARMv7Clang uses the clang
				// flags for C and C++ but the classic flags for assembler and linker.
				if (toolchainSubtype == ToolchainSubtype.ARMClassic)
					flags.COMMONFLAGS = LoadedBSP.Combine(flags.COMMONFLAGS, keilCPUType.ClassicFlags);
				else if (toolchainSubtype == ToolchainSubtype.ARMv7Clang)
				{
					flags.CFLAGS = LoadedBSP.Combine(flags.CFLAGS, keilCPUType.ClangFlags);
					flags.CXXFLAGS = LoadedBSP.Combine(flags.CXXFLAGS, keilCPUType.ClangFlags);
					flags.ASFLAGS = LoadedBSP.Combine(flags.ASFLAGS, keilCPUType.ClassicFlags);
					flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, keilCPUType.ClassicFlags);
				}
			}

			// 0xFFFFFFFF is treated as not set. Bases are written as 8 hex digits, so 0x20000000
			// becomes "--rw-base 0x20000000".
			if (mcu.RAMBase != 0xFFFFFFFF)
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, string.Format("--rw-base 0x{0:x8}", mcu.RAMBase));
			
			if (mcu.FLASHBase != 0xFFFFFFFF)
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, string.Format("--ro-base 0x{0:x8}", mcu.FLASHBase));
			
			if (!string.IsNullOrEmpty(keilExtension.EntryPoint))
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, "--entry " + keilExtension.EntryPoint);
			
			if (!string.IsNullOrEmpty(keilExtension.FirstSymbol))
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, "--first " + keilExtension.FirstSymbol);
		}
	}
}
