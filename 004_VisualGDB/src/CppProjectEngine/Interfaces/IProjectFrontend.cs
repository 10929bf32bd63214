/*
 * Describes a project to the code engine: its path, code database directory, advanced project,
 * dependent project paths and editable settings.
 */
namespace CppProjectEngine.Interfaces
{
	public interface IProjectFrontend
	{
		string FullPath { get; }
		string CodeDatabaseDirectory { get; }
		IClangCodeSenseCompatibleProject AdvancedProject { get; }
		string[] GetDependentProjectPaths();
		IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool markDirtyImmediately = true);
	}
}
