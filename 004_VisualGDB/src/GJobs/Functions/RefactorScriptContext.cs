namespace GJobs.Functions
{
	/// <summary>
	/// What a refactor script runs on (ICppProjectServiceHost.ShowRefactorScriptWindow): the host
	/// opens the refactor script window for it. Nothing reads a member of it outside the host.
	/// </summary>
	public interface RefactorScriptContext
	{
	}
}
