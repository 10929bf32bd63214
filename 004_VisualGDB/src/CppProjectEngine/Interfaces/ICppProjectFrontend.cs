namespace CppProjectEngine.Interfaces
{
	public interface ICppProjectFrontend : IProjectFrontendBase
	{
		IClangCodeSenseCompatibleProject AdvancedProject { get; }
		/// <summary>
		/// markDirtyImmediately defaults to true. The result is IDisposable and must be disposed.
		/// </summary>
		IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool markDirtyImmediately = true);
	}
}
