using System;
using System.Linq;

internal class BuildInfo
{
    /// <summary>
    /// Copyright notice.
    /// </summary>
    public const string CopyrightNotice = "Copyright (c) 2012-2026 Dravidor Software Inc.";
    /// <summary>
    /// Company name.
    /// </summary>
    public const string CompanyName = "Dravidor Software Inc.";
    /// <summary>
    /// The hex public key of the strong-name key pair; PublicKeyQualifier below repeats the same
    /// hex after a ", PublicKey=" prefix, so any change here must be copied there too.
    /// </summary>
    public const string StrongNameKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";
    /// <summary>
    /// Product name.
    /// </summary>
    public const string ProductName = "VisualGDB";
    public const string MajorMinorVersion = "6.2";
    public const string ReleaseVersion = "6.2";
    public const int ReleaseNumber = 1;
    public const string PatchSuffix = ".1";
    public const string PreReleaseLabel = "Internal Preview";
    public const int InternalBuildId = 100794369;
    /// <summary>
    /// A null const string, so any code that formats it must handle null.
    /// </summary>
    public const string BuildSuffix = null;
    /// <summary>
    /// Full four-part version.
    /// </summary>
    public const string FullVersion = "6.2.0.1";
    public const string AssemblyVersion = "6.2.0.1";
    public const string PublicKeyQualifier = ", PublicKey=0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";
    public static string ShortVersion { get {var components=AssemblyVersion.Split('.'); if(components.Length>3) Array.Resize(ref components, 3); return string.Join(".", components);}}
}
