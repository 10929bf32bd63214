using System;

/// <summary>
/// The IDE package's services as the package's parts reach them through AppHost.
/// </summary>
public static partial class AppHost
{
	/// <summary>
	/// The IDE's side of the package (its documents, tool windows, terminals, projects and the
	/// real-time watch): the DebugIntegration of the IDE host that ActionRunner holds, made on
	/// first use from the main thread; null outside the IDE or before the package has loaded.
	/// </summary>
	internal static DebugIntegration Instance => (ActionRunner as ServiceHost)?.CurrentBackend;

	/// <summary>
	/// Raised once the package's add-in exists and its commands are set up (ServiceHost, after the
	/// actions queued for it have run).
	/// </summary>
	public static event Action AddInCreated;

	public static void OnAddInCreated()
	{
		AddInCreated?.Invoke();
	}
}
