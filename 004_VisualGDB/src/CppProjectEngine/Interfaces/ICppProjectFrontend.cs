/*
 * Project frontend that also exposes its advanced code-sense project and editable settings;
 * markDirtyImmediately defaults to true.
 */
namespace CppProjectEngine.Interfaces
{
	public interface ICppProjectFrontend : IProjectFrontend
	{
		IClangCodeSenseCompatibleProject AdvancedProject { get; }
		IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool markDirtyImmediately = true);
	}
}
