using System;

internal class BuildInfo
{
    public const string Copyright = "Copyright (c) 2012-2026 Dravidor Software Inc.";

    public const string Company = "Dravidor Software Inc.";

    public const string StrongNamePublicKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41" +
        "c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6" +
        "deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b813" +
        "82aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

    public const string Product = "VisualGDB";

    public const string MajorMinorVersion = "6.2";

    public const string VersionPrefix = "6.2";

    public const int BuildRevision = 1;

    public const string RevisionSuffix = ".1";

    public const string ReleaseStage = "Internal Preview";

    public const int BuildCode = 100794369;

    public const string UnsetValue = null;

    public const string FullVersion = "6.2.0.1";

    public const string AssemblyVersion = "6.2.0.1";

    /// <summary>
    /// This is a separate literal from StrongNamePublicKey with the same hex digits, so changing
    /// the key means editing both.
    /// </summary>
    public const string PublicKeyQualifier = ", PublicKey=0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41" +
        "c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6" +
        "deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b813" +
        "82aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

    public static string ThreePartVersion
    {
        get
        {
            var parts = FullVersion.Split('.');

            if (parts.Length > 3)
                Array.Resize(ref parts, 3);
            return string.Join(".", parts);
        }
    }

    public BuildInfo()
    {
    }
}
