/*
 * Defines package kinds, a flag set, and a value struct summarizing a package's type, identity and
 * size limits.
 */
using System;

namespace BSPEngine.AdvancedPackages
{
	/// <summary>
	/// Type of an advanced package.
	/// </summary>
	public enum AdvancedPackageType
	{
		/// <summary>
		/// Value zero, so a default summary struct reports Invalid.
		/// </summary>
		Invalid,
		BSP,
		EDP,
		EFP,
		TestFramework,
		ToolchainSource,
		Auxiliary
	}

	[Flags]
	public enum AdvancedPackageFlags
	{
		None,
		IsUpdate         = (1 << 0)
	}

	public struct AdvancedPackageSummary
	{
		public AdvancedPackageType Type;
		public string Name, ID, Version, InstallationSubfolder;
		public int MaximumPathLength;
		public long RequiredDiskSpace;
		public AdvancedPackageFlags Flags;
	}
}
