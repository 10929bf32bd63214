namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// How a build step (a build session or a configuration) ended; Unknown while it runs or when
	/// its log was replaced.
	/// </summary>
	public enum EffectiveBuildStepStatus
	{
		Unknown,
		Succeeded,
		Failed,
	}
}
