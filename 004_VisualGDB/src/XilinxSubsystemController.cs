using System;

/// <summary>
/// Builds the parts of a Xilinx Vitis workspace (platforms, domains, BSPs, applications).
/// </summary>
internal class XilinxSubsystemController
{
	/// <summary>
	/// The rebuild command that patched BSP makefiles run (/vitisbsp, see
	/// VitisProjectBuilder.PatchBSPMakefile). Returns the exit code of the rebuild.
	/// </summary>
	public static int n(string workspace, string platform, string domain, string target)
	{
		// The command line is defined by XilinxRules.BSPRebuildCommand, which comes from the Vitis
		// rules that this build does not hold.
		Console.WriteLine("Cannot rebuild the BSP of " + platform + "/" + domain + ": this build has no Vitis rules (XilinxRules)");
		return 1;
	}
}
