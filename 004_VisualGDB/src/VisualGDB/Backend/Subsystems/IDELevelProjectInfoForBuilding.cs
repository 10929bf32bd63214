using VisualGDB.Interfaces;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// What the IDE (or the MSBuild tasks of part 013) passes on about a project when it is built:
	/// the debugging information, and the solution, the referenced projects and the test container
	/// to produce.
	/// </summary>
	public class IDELevelProjectInfoForBuilding : IDELevelProjectInfoForDebugging
	{
		public string SolutionFile;
		public ReferencedProjectInformation[] ReferencedProjects;
		/// <summary>
		/// Null when the build produces no test container.
		/// </summary>
		public TestContainerGenerationContext TestContainerOptions;
	}
}
