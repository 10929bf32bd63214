using ZalmeZa.Documents;
using ZalmeZa.Commands;

/// <summary>
/// Paths as the smart terminal names them: a local path has no target ID, a path on a remote host
/// has the host's "vgdb" URL as its target ID (PackageTerminalTarget reads it back with
/// RemoteHostSettings.TryParseURL).
/// </summary>
public static class DocumentPathConverter
{
	public static DocumentPath TranslatePath(RemoteHostSettings host, string path)
	{
		if (!RemoteHostSettings.IsValid(host))
			return new DocumentPath(path, null, null);
		return new DocumentPath(path, host.GetURLQualifier("vgdb"), null);
	}
}
