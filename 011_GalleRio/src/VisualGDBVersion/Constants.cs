/*
 * Holds compile-time product identity and version strings, with EngineVersion derived from
 * AssemblyVersion at runtime.
 */
using System;

namespace VisualGDBVersion
{
	/// <summary>
	/// Declared without an access modifier, so the class is internal and these constants are
	/// visible only inside their assembly.
	/// </summary>
	class Constants
	{
		public const string Copyright = "Copyright (c) 2012-2025 Dravidor Software Inc.";

		public const string CompanyName = "Dravidor Software Inc.";

		public const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

		public const string ProductName = "VisualGDB";

		public const string UserFriendlyVisualGDBVersion = "6.1";

		public const string UserFriendlyVersion = "6.1";

		public const int LMVersionOffset = 1;
		public const string LMVersionOffsetText = ".1";

		public const string BetaInformation = null;

		public const int LMVersionInt = 100728833;			public const string VersionSuffix = "R3";
		public const string VisualGDBAssemblyVersion = "6.1.103.1";
		public const string AssemblyVersion = "6.1.103.1";
		public static string EngineVersion => AssemblyVersion.Split('.').Length > 3 ? string.Join(".", AssemblyVersion.Split('.'), 0, 3) : AssemblyVersion;

		public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
	}
}
