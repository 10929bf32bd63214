/// <summary>
/// The shell's standard commands (edit, project and debug commands of the VSStd97 and VSStd2K
/// groups) as the project tree handles them: CommandMap turns the shell's ids into these values, and
/// the tree nodes' command handlers receive them beside their own command enums. None stands for a
/// shell command that the tree does not handle.
/// </summary>
public enum StandardCommand
{
	None,
	Compile,
	StartDebugging,
	StepInto,
	AddExistingItem,
	AddNewItem,
	Copy,
	Cut,
	Paste,
	Delete,
	Rename,
	Save,
	NewFolder,
	GoToDefinition,
	Properties,
}
