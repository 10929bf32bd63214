/// <summary>
/// Path constant for make, written with a directory macro rather than a resolved path.
/// </summary>
internal static class ToolPaths
{
	public const string MakeExecutable = "$(VISUALGDB_DIR)/make.exe";
}
