/*
 * Holds build and product constants as compile-time values. The compiler copies them into each
 * assembly that uses them, so a change shows there only after that assembly is rebuilt.
 * ThreeComponentVersion is the one value worked out at run time.
 */
using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;

internal class BuildInfo
{
	public const string Copyright = "Copyright (c) 2012-2020 Dravidor OU";

	public const string Company = "Dravidor OU";

	public const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

	public const string ProductName = "VisualGDB";

	public const string ReleaseVersion = "5.6";

	public const string MajorMinorVersion = "5.6";

	public const int Build = 1;

	public const string VersionSuffix = ".1";

	public const string Stage = "Beta 2";

	public const int Revision = 84279297;

	public const string EmptyValue = null;

	public const string FullVersion = "5.6.2.1";

	public const string AssemblyVersion = "5.6.2.1";

	/// <summary>
	/// Preprocessor symbol name; kept as a constant so every user spells it the same way.
	/// </summary>
	public const string CodeSenseDefine = "__DRAVIDOR_CODESENSE__";

	public static string ThreeComponentVersion
	{
		get
		{
			string[] parts = "5.6.2.1".Split('.');
			if (parts.Length > 3)
			{
				Array.Resize(ref parts, 3);
			}
			return string.Join(".", parts);
		}
	}
}
