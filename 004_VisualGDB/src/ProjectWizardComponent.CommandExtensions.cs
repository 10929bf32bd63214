public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The IDE's own GDB commands, which a debugger-driven test run can use in its steps; null
	/// where the host offers none (the command line).
	/// </summary>
	IGdbCommandExtensions Instance { get; }
}
