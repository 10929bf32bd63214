/// <summary>
/// The settings of the embedded debugger (EmbeddedDebugger.xml).
/// </summary>
public class EmbeddedDebuggerParameters
{
}
