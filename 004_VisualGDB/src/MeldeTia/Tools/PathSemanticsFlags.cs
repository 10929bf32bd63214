using System;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Bit flags that can be combined; None (0) sets no behaviour at all.
	/// </summary>
	[Flags]
	public enum PathSemanticsFlags
	{
		None = 0,
		PreferBackwardSlashes = 1,
		PreferPlatformSlash = 2,
		DetectSlashTypeFromInputs = 4,
		CaseSensitiveUnixPaths = 8,
		/// <summary>
		/// Compares without case whatever the kind of path.
		/// </summary>
		IgnoreCase = 16,
		/// <summary>
		/// Default combines PreferPlatformSlash with DetectSlashTypeFromInputs, which gives 2 | 4 =
		/// 6.
		/// </summary>
		Default = PreferPlatformSlash | DetectSlashTypeFromInputs,
	}
}
