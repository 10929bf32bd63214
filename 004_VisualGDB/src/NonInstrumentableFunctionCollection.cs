/// <summary>
/// The functions of a project that code coverage instrumentation must leave out (those that run
/// before the coverage runtime is set up, or from memory it cannot patch), as a project subsystem
/// gives them (EmbeddedProjectBase2.NonInstrumentableFunctions); part of an SDK's rules file.
/// </summary>
public class NonInstrumentableFunctionCollection
{
	public string[] FunctionNames;
}
