public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The tracing drivers that the host can use for software tracing.
	/// </summary>
	DebuggingDriverLoader DriverLoader { get; }
}
