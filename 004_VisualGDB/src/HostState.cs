/// <summary>
/// What a project keeps on one of its targets between model updates: how the target is hosted
/// (an ESP-IDF component whose unit tests the project can build, or the test component of one)
/// and whether the user enabled its tests.
/// </summary>
public class HostState
{
	public enum HostStateKind
	{
		/// <summary>
		/// An ordinary target.
		/// </summary>
		None,
		/// <summary>
		/// A component with a test folder: TestTarget is its test component once the model has it.
		/// </summary>
		Configured,
		/// <summary>
		/// A component whose tests are not built.
		/// </summary>
		Excluded,
		/// <summary>
		/// The test component of another component (Owner), shown as its unit tests.
		/// </summary>
		Default,
	}

	public HostStateKind Kind;
	public bool Enabled;

	/// <summary>
	/// The component is one of ESP-IDF's (under IDF_PATH), not the project's own.
	/// </summary>
	public bool IsIdfComponent;

	public ProjectModel2.ProjectTarget TestTarget;
	public ProjectModel2.ProjectTarget Owner;

	/// <summary>
	/// Set while the component's tests are being loaded, and when they cannot be built.
	/// </summary>
	public bool IsLoading;
	public bool TestsUnsupported;

	/// <summary>
	/// Joins a component and its test component: on the test component (isTest) the other target
	/// is the component it tests, on the component the other target is its test component.
	/// </summary>
	public void Link(ProjectModel2.ProjectTarget other, bool isTest)
	{
		if (isTest)
		{
			Kind = HostStateKind.Default;
			Owner = other;
		}
		else
			TestTarget = other;
	}
}
