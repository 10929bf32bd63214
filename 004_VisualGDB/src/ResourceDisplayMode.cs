/// <summary>
/// How the project tree names an embedded resource that no target of the project builds: by the
/// name of its file (the default) or by the symbol the resource is linked in as.
/// </summary>
public enum ResourceDisplayMode
{
	FileName,
	SymbolName,
}
