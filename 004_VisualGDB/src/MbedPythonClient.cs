/*
 * Builds an mbed-type Python client from a "major.minor" version string that is read from a
 * version file in an mbed-os checkout. The Python path itself is stored in shared tool settings.
 * The settings-based constructor resolves the checkout through kb3.a and falls back to an
 * "mbed-os" folder under the target; CreateFromPath reads from the given folder directly. Any
 * failure while reading the version yields null instead of an exception. EnsureMbedScripts runs
 * the base step and then installs scripts when a21.d rejects the entry.
 */
using System.IO;

public class MbedPythonClient : c45
{
    public MbedPythonClient(string location)
        : base(VisualGDB.ExternalProjectSubsystems.Embedded.PythonClientType.mbed, location)
    {
    }

    public override string PythonLocation
    {
        get
        {
            return ShellHost.b1.n1.Common.Tools.PythonLocationForMbed;
        }

        set
        {
            ShellHost.b1.n1.Common.Tools.PythonLocationForMbed = value;
        }
    }

    /// <summary>
    /// The version passed to the string constructor may be null when it could not be read.
    /// </summary>
    public MbedPythonClient(VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase buildSettings, string targetLocation)
        : this(GetMbedVersion(buildSettings, targetLocation))
    {
    }

    static public MbedPythonClient CreateFromPath(string targetLocation)
    {
        return new MbedPythonClient(ReadMbedVersion(targetLocation));
    }

    static string GetMbedVersion(VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase buildSettings, string targetLocation)
    {
        try
        {
            // The as cast gives null SharedCheckout for any settings that are not
            // MbedBuildSubsystemSettings.
            string sharedLocation = kb3.a((buildSettings as VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedBuildSubsystemSettings)?.SharedCheckout, targetLocation, false);
            if (sharedLocation == null)
                sharedLocation = Path.Combine(targetLocation, "mbed-os");
            return ReadMbedVersion(sharedLocation);
        }
        catch
        {
            // Any exception from resolving the path or reading the file becomes a null version.
            return null;
        }
    }

    static string ReadMbedVersion(string sharedCheckoutLocation)
    {
        try
        {
            CppEngine.BuildMessageParsers.CppRegularExpressionCollection.MbedRegexes regexes = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.Mbed;
            string versionFile = Path.Combine(sharedCheckoutLocation, regexes.VersionFile);
            string major = null;
            string minor = null;
            // Each line is tested against both patterns, so a later match overwrites an earlier
            // one and the last match of each wins.
            foreach (string s in File.ReadAllLines(versionFile))
            {
                pm4 m = regexes.MajorVersion.Match(s);
                if (m.Success)
                    major = m.Groups[1].Value;

                m = regexes.MinorVersion.Match(s);
                if (m.Success)
                    minor = m.Groups[1].Value;
            }

            // For example, a major of "6" and a minor of "15" give "6.15"; if either part is never
            // found, the result is null.
            if (major != null && minor != null)
                return major + "." + minor;
        }
        catch
        {
        }

        return null;
    }

    internal override void EnsureMbedScripts(oo5 entry, bool interactive)
    {
        base.EnsureMbedScripts(entry, interactive);

        // Nothing beyond the base step happens when a21.d accepts the entry.
        if (!a21.d(entry))
        {
            if (!interactive && !Dialogs2.a1("The Python environment in '" + entry.l + "' is missing mbed scripts. Do you want to install them automatically?"))
                throw new System.OperationCanceledException();

            a21.a(entry);
        }
    }
}
