namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// A project model that the IDE loads from and saves to its own project file.
	/// </summary>
	public interface IVirtualProjectPathLoader
	{
		/// <summary>
		/// Whether the model has changes that are not saved to the project file yet.
		/// </summary>
		bool IsDirty();

		/// <summary>
		/// Called with the project file's path before the IDE loads the project.
		/// </summary>
		void PrepareToLoadFile(string path);

		/// <summary>
		/// Saves the model to the file; with remember set, the file becomes the project's file.
		/// </summary>
		void Save(string path, bool remember);
	}
}
