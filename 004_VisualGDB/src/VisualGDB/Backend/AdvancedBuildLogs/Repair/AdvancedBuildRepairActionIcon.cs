namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	public enum AdvancedBuildRepairActionIcon
	{
		Find,
		Help,
		BrowseFolder,
	}
}
