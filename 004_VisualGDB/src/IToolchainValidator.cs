/*
 * Toolchain base with an identifier, two-runner definition check and flags-settings creation.
 */
using VisualGDB.Wizard.Toolchains;

internal interface IToolchainValidator : IToolchainBase
{
	bool IsValid(CommandRunner2 primaryRunner, CommandRunner2 secondaryRunner, ToolchainDefinition definition);
	string Identifier { get; }
	GlobalFlagsSettings CreateDefinition();
}
