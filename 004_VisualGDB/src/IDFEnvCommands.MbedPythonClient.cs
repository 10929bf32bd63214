using System;
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// Python client for mbed. Its version string is major.minor, read from the mbed OS tree.
/// </summary>
public class MbedPythonClient : PythonClientSubsystem
{
    public MbedPythonClient(string version)
        : base(PythonClientType.mbed, version)
    {
    }

    public override string PythonLocation { get => AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForMbed; set => AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForMbed = value; }

    public MbedPythonClient(VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase b, string projectRoot)
        : this(GetMbedOSRootPath(b, projectRoot))
    {
    }

    public static MbedPythonClient FromPath(string path) { return new MbedPythonClient(ValidateMbedOSFolder(path)); }

    private static string GetMbedOSRootPath(VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase b, string projectRoot)
    {
        try
        {
            string checkoutDir = (b as MbedBuildSubsystemSettings)?.SharedCheckout;
            string result = PackagePaths.Expand(checkoutDir, projectRoot);
            // Without a shared checkout, the client falls back to mbed-os under the project root.
            if (result == null)
                result = Path.Combine(projectRoot, "mbed-os");
            return ValidateMbedOSFolder(result);
        }
        catch
        {
            // Any failure while resolving or validating the path gives a null version.
            return null;
        }
    }

    private static string ValidateMbedOSFolder(string folder)
    {
        try
        {
            CppEngine.BuildMessageParsers.CppRegularExpressionCollection.MbedRegexes regexes = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.Mbed;
            string versionFile = Path.Combine(folder, regexes.VersionFile);
            string major = null, minor = null;
            // Later matching lines overwrite earlier ones, and both parts must be found. For
            // example, major 6 and minor 15 give "6.15".
            foreach (var line in File.ReadAllLines(versionFile))
            {
                var m = regexes.MajorVersion.Match(line);
                if (m.Success)
                    major = m.Groups[1].Value;

                m = regexes.MinorVersion.Match(line);
                if (m.Success)
                    minor = m.Groups[1].Value;
            }
            if (major != null && minor != null)
                return major + "." + minor;
        }
        catch
        {
        }
        // A missing file, an unreadable file or an absent version part all give null.
        return null;
    }

    internal override void EnsureEnvironment(PythonEnvironment env, bool interactive)
    {
        // Base setup runs first, so the environment exists before it is checked for mbed scripts.
        base.EnsureEnvironment(env, interactive);
        if (!MbedCommands.IsMbedInstalled(env))
        {
            if (!interactive && !Dialogs2.AskYesNo($"The Python environment in '{ env.RootPath }' is missing mbed scripts. Do you want to install them automatically?"))
                throw new OperationCanceledException();
            MbedCommands.InstallMbedPackages(env);
        }
    }
}
