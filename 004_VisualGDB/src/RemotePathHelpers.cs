/*
 * Converts between plain strings, vgdb remote URLs and document paths that carry a host's URL
 * qualifier, and back to the path string a host expects.
 */
using System;
using System.Runtime.Remoting.Messaging;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

public static class RemotePathHelpers
{
    public static DocumentPath ParseDocumentPath(string s)
    {
        string actualPath;
        // A vgdb URL yields the path inside it plus the host's qualifier; any other string is kept
        // as a local path without being made absolute.
        var remoteHost = RemoteHostSettings.TryParseURL("vgdb", s, out actualPath);

        if (remoteHost != null)
            return new DocumentPath(actualPath, remoteHost.GetURLQualifier("vgdb"));

        return new DocumentPath(s);
    }

    public static DocumentPath CreateDocumentPath(RemoteHostSettings remoteHost, string s)
    {
        // Null or empty input gives a default path instead of resolving the current directory.
        if (string.IsNullOrEmpty(s))
            return new DocumentPath();

        if (RemoteHostSettings.IsValid(remoteHost))
            return new DocumentPath(s, remoteHost.GetURLQualifier("vgdb"));

        // Without a valid host the string is made absolute, with relative strings resolving
        // against the process's current directory.
        return new DocumentPath(System.IO.Path.GetFullPath(s));
    }

    public static string TranslateToHostPath(DocumentPath path)
    {
        string actualPath;
        var settings = RemoteHostSettings.TryParseURL("vgdb", path.TargetID, out actualPath);
        if (settings != null)
        {
            // Linux-subsystem hosts (the default distribution) map the Windows path to its path
            // there and throw when it has none. Other hosts prefix the URL qualifier.
            if (settings.Transport == TransportType.LinuxSubsystem)
                return AppHost.WslDistributions.GetDefault().WindowsToLinuxPath(path.FullPath) ?? throw new Exception("Failed to translate "+path.FullPath);
            else
                return settings.GetURLQualifier("vgdb")+"/"+path.FullPath;
        }
        else
            return path.FullPath;
    }

    public static LaunchSpec CreateLaunchConfiguration(CommandLineAction action)
    {
        // An empty working directory becomes a default path via CreateDocumentPath.
        return new LaunchSpec(action.CommandLine, CreateDocumentPath(action.RemoteHost, action.WorkingDirectory), action.Environment);
    }
}
