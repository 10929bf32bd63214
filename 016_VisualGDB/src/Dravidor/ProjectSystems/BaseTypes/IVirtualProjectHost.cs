namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// The IDE node that hosts a project model the package loads itself (ProjectNode): the model's
	/// side of the IDE project.
	/// </summary>
	public interface IVirtualProjectHost
	{
		/// <summary>
		/// Makes the project the solution's startup project too, when the user agrees (the model
		/// asks for it after its own startup target or app changed).
		/// </summary>
		void SetAsStartupProject();

		/// <summary>
		/// The model's load state changed (CMakeProjectModel.LoadState): the node shows its status
		/// (the load status bar) on its own thread; the model may call from any thread.
		/// </summary>
		void ShowLoadStatus();

		/// <summary>
		/// The model replaced the node at the top of its tree (CMakeProjectModel.
		/// CurrentConfigurationNode): the IDE's node shows the tree under the new one. Called on the
		/// GUI thread.
		/// </summary>
		void ReportProjectDirectory();
	}
}
