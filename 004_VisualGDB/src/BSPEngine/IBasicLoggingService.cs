namespace BSPEngine
{
	/// <summary>
	/// The log that the host gives a project importer beside its message boxes
	/// (ProjectImportService.Logger); the program's diagnostic log stands behind it.
	/// </summary>
	public interface IBasicLoggingService
	{
	}
}
