namespace BSPEngine
{
	/// <summary>
	/// The compiler family of a toolchain. GCC is the zero value, so a toolchain that names no
	/// subtype is a GNU one; several names stand for the same family.
	/// </summary>
	public enum ToolchainSubtype
	{
		Invalid = -1,

		GCC = 0,
		GNU = 0,
		Generic = 0,

		/// <summary>
		/// The classic ARM compiler (armcc, ARM Compiler 5) as shipped with Keil MDK-ARM.
		/// </summary>
		KeilMDK_ARM = 1,
		ARMCC = 1,
		ARMClassic = 1,
		ArmCc5 = 1,
		Keil3 = 1,

		KeilMDK_8051 = 2,

		/// <summary>
		/// armclang (ARM Compiler 6).
		/// </summary>
		ARMClang = 3,
		ARMCLang = 3,
		ARMv7Clang = 3,
		ArmCc6 = 3,

		IAR = 4,
		CXSTM8 = 5,

		/// <summary>
		/// armclang driven with GNU-style options and linker scripts.
		/// </summary>
		ArmClangGNU = 6,
	}
}
