/// <summary>
/// The services that the IDE package offers the portable code (IGenericIDEWithGUI.IDE): Services
/// is its registry of stored preferences, from which the tool windows take their preference
/// chunks through IChunkFactory; Debugger is the IDE's debugger model, whose events and last stop
/// the debugger tool windows follow; Solution is the open solution (Source: its directory and
/// file name, empty without one), which raises Changed when the solution or its projects change.
/// LoadedUserSettings gives the chunks of the user's settings as loaded for this IDE instance.
/// GetConnectionManager gives the consoles of the IDE's debug sessions, which the combined output
/// window shows. CurrentActiveSolution is the open solution as the trace comment window reads it
/// (null without one, or when the solution keeps no trace comments). MainForm is the IDE's main
/// window, the owner of the message boxes that the portable code shows over the IDE;
/// SolutionExtensions names the product's folders for this IDE.
/// </summary>
public interface IProjectServiceHostFeatures
{
	IChangeSource Solution { get; }
	IServiceRegistry Services { get; }
	IChunkFactory LoadedUserSettings { get; }
	DebugSessionModel Debugger { get; }
	IActiveSolution CurrentActiveSolution { get; }
	VisualGDB.Add_In.ConsoleManager GetConnectionManager();
	object MainForm { get; }
	SolutionExtensionInfo SolutionExtensions { get; }
}
