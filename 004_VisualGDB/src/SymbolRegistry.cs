/// <summary>
/// What a debug session knows of where the sources of its symbols come from (GdbCompletionHost
/// .SymbolRegistry): which local files are copies downloaded from the target machine because no
/// path mapping rule covers them (they stand in the remote source cache, SourceMappingContext), and
/// whether the session keeps GDB off the debug volumes.
/// </summary>
public class SymbolRegistry
{
	readonly GdbPathConverter _Converter = new GdbPathConverter();

	/// <summary>
	/// Set when the session avoids the debug volumes where it can; breakpoints that do not bind
	/// then need not point to wrong path mappings, so no path diagnosis is offered for them.
	/// </summary>
	public bool PreventUsageOfDebugVolumesIfPossible;

	/// <summary>
	/// The remote path that the local file was downloaded from; null for a file that is no
	/// downloaded copy.
	/// </summary>
	public string GetDownloadedFromPath(string localPath) => _Converter.ToRemotePath(localPath);
}
