using System;

/// <summary>
/// An ARM core as the Keil compilers know it: the flags that select it for the classic compiler
/// and for the clang-based one, and the core and FPU that a device pack names for it.
/// </summary>
public class KeilCPUType
{
	public string ID;
	public string PackCore;
	/// <summary>
	/// The FPU as a device pack names it (FPU, SP_FPU, DP_FPU); empty for a core without one.
	/// </summary>
	public string FPU;
	public string ClassicFlags;
	public string ClangFlags;

	static string NormalizeFPU(string fpu)
	{
		if (string.IsNullOrEmpty(fpu) || fpu == "0" || fpu == "NO_FPU")
			return "";
		if (fpu == "1" || fpu == "SP_FPU")
			return "FPU";
		return fpu;
	}

	public bool MatchesFPU(string fpu) => string.Equals(NormalizeFPU(FPU), NormalizeFPU(fpu), StringComparison.OrdinalIgnoreCase);

	public override string ToString() => ID;
}
