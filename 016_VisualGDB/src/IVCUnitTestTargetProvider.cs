using VisualGDB.Backend.Subsystems;

/// <summary>
/// A project object (IProjectInfo.NativeProject) that builds several test programs: the IDE's
/// test adapter offers one test container per target (VisualGDBTestContainerDiscoverer).
/// </summary>
public interface IVCUnitTestTargetProvider
{
	/// <summary>
	/// The project's test programs; null or empty when it builds none of its own.
	/// </summary>
	UnitTestTargetInfo[] GetUnitTestTargets();
}
