namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// The pending change of an embedded project's frameworks that the frameworks page exports
	/// (BuildEventArgs.GetPendingChangesObject): the framework IDs and their properties.
	/// </summary>
	public class EmbeddedFrameworkChanges
	{
		public ConfiguredFrameworkSet Configuration;
	}
}
