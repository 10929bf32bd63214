using EnvDTE;

internal partial class DebugIntegration
{
	/// <summary>
	/// Follows one solution build that the IDE starts (SolutionAccessor.BuildSolution): once
	/// attached it waits for the IDE's build-done event, then detaches and calls onBuildFinished.
	/// </summary>
	private partial class BuildProgressTracker
	{
		public void Attach()
		{
			// The event source is kept in a field: the IDE's BuildEvents object stops raising
			// events once nothing holds it.
			buildEvents = dte.Events.BuildEvents;
			buildEvents.OnBuildDone += OnBuildDone;
		}

		public void Detach()
		{
			if (buildEvents != null)
				buildEvents.OnBuildDone -= OnBuildDone;
			buildEvents = null;
		}

		private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
		{
			Detach();
			onBuildFinished?.Invoke();
		}
	}
}
