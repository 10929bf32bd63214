namespace BSPEngine
{
	/// <summary>
	/// How the toolchain's GDB spells Windows paths: chosen from the toolchain (Automatic), as
	/// /cygdrive/c/... (Cygwin) or as /c/... (MinGW).
	/// </summary>
	public enum EmbeddedToolchainPathStyle
	{
		Automatic,
		Cygwin,
		MinGW,
	}
}
