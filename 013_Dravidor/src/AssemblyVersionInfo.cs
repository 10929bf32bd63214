/*
 * Holds constant identity and version strings for the assembly, plus one computed property that
 * shortens the four-part assembly version to three parts.
 */
using System;

internal class AssemblyVersionInfo
{
	public const string Copyright = "Copyright (c) 2012-2026 Dravidor Software Inc.";
	public const string Company = "Dravidor Software Inc.";
	public const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";
	public const string Product = "VisualGDB";
	public const string MajorMinorVersion = "6.2";
	public const string DisplayedMajorMinorVersion = "6.2";
	public const int BuildNumber = 1;
	public const string BuildSuffix = ".1";
	public const string ReleaseType = "Internal Preview";
	public const int PackedVersion = 100794369;
	public const string VersionTag = null;
	public const string AssemblyVersion = "6.2.0.1";
	public const string FileVersion = "6.2.0.1";
	public const string PublicKeySuffix = ", PublicKey=0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

	public static string ThreeComponentVersion
	{
		get
		{
			string[] components = AssemblyVersion.Split('.');
			// Array.Resize truncates the array and drops the fourth component and any after it.
			if (components.Length > 3)
				Array.Resize(ref components, 3);
			return string.Join(".", components);
		}
	}
}
