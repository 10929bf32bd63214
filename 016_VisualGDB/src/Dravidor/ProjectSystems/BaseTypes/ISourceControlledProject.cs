using VisualGDB.Backend.Subsystems.Build.CMake;

namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// A project model that keeps the source-control binding the IDE registers the project with.
	/// </summary>
	public interface ISourceControlledProject
	{
		/// <summary>
		/// The stored binding, or null when the project is not under source control.
		/// </summary>
		SccInformation GetSccInformation();

		void SetSccInformation(SccInformation info);
	}
}
