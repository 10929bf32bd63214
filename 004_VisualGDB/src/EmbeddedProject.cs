/// <summary>
/// The project subsystem of an embedded project (BspContext): the embedded debug subsystem works
/// only over one, and asks it which dynamic-analysis pages the project supports.
/// </summary>
internal interface EmbeddedProject
{
	CodeCoverageMode EmbeddedContextTypes { get; }
}
