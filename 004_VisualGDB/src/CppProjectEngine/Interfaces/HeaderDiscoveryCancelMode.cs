/*
 * Chooses how cancelling header discovery behaves: stop the run, disable it for the project, or
 * keep it running in the background.
 */
namespace CppProjectEngine.Interfaces
{
	public enum HeaderDiscoveryCancelMode
	{
		StopActiveRun,
		DisableForProject,
		RunInBackground,
	}
}
