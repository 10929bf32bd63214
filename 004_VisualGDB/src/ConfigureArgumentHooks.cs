using ZalmeZa.Commands;

/// <summary>
/// What a caller puts around the arguments of CMake's configure command: arguments before and
/// after the build directory or preset, and whether a preset is named even where its build
/// directory could be given. The default (all unset) adds nothing.
/// </summary>
internal struct ConfigureArgumentHooks
{
	public string LeadingArguments;
	public string TrailingArguments;
	public bool UsePresetDirectly;

	public void AppendLeadingArguments(CommandLineAction command) => command.AppendArguments(LeadingArguments);

	public void AppendTrailingArguments(CommandLineAction command) => command.AppendArguments(TrailingArguments);
}
