/// <summary>
/// The services that the IDE package offers the portable code (IGenericIDEWithGUI.IDE): Services
/// is its registry of stored preferences, from which the tool windows take their preference
/// chunks through IChunkFactory; Debugger is the IDE's debugger model, whose events and last stop
/// the debugger tool windows follow.
/// </summary>
public interface IProjectServiceHostFeatures
{
	IServiceRegistry Services { get; }
	DebugSessionModel Debugger { get; }
}
