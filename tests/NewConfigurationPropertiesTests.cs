/*
 * Tests two configuration helpers against interface objects answered by a callback.
 * MakeConfiguration serves property getters and setters from a dictionary, so whatever
 * CopyAdvancedPropertiesAsAPI writes can be read straight back. The copy fills only the properties
 * the new configuration lacks, and it needs another configuration in the project to copy from. The
 * last test checks that CreateCMakeCommandLine returns a separate command, so appending arguments
 * to it leaves the saved action unchanged.
 */
using System.Collections.Generic;
using VisualGDB.Common_GUI.Configuration_editors;
using VisualGDB.Interfaces.Plugins;
using ZalmeZa.Commands;
using Xunit;

public class NewConfigurationPropertiesTests
{
	/// <summary>
	/// Calls arrive by accessor name. get_NameIncludingPlatform is checked first and returns the
	/// given name. A set_X call stores its first argument under X. A get_X call returns the stored
	/// value, or null when X was never set.
	/// </summary>
	static IMakeConfiguration MakeConfiguration(string name, Dictionary<string, string> properties)
	{
		return MemoryExplorerTests.Answering<IMakeConfiguration>.Make((method, args) =>
		{
			if (method == "get_NameIncludingPlatform")
				return name;
			if (method.StartsWith("set_"))
			{
				properties[method.Substring(4)] = (string)args[0];
				return null;
			}
			return method.StartsWith("get_") && properties.TryGetValue(method.Substring(4), out var value) ? value : null;
		});
	}

	// A configuration made by New Linux Configuration takes the IntelliSense properties of the
	// project's other make configuration, but keeps those it already has.
	[Fact]
	public void ANewMakeConfigurationTakesTheMissingIntelliSensePropertiesOfTheOtherOne()
	{
		var baseProperties = new Dictionary<string, string> { ["IncludePaths"] = "inc;lib/inc", ["ForcedIncludes"] = "config.h", ["PreprocessorDefinitions"] = "DEBUG=1" };
		var newProperties = new Dictionary<string, string> { ["PreprocessorDefinitions"] = "LINUX" };
		var baseConfiguration = MakeConfiguration("Debug|Win32", baseProperties);
		var newConfiguration = MakeConfiguration("Debug-Linux|Win32", newProperties);
		// The new configuration is listed first, so the copied values can only come from the
		// second entry, not from the configuration being filled.
		var project = MemoryExplorerTests.Answering<IVCProject>.Make((method, args) => method == "get_Configurations" ? new IVCConfiguration[] { newConfiguration, baseConfiguration } : null);

		MultipleProjectPropertiesEditModel.CopyAdvancedPropertiesAsAPI(project, newConfiguration);

		Assert.Equal("inc;lib/inc", newProperties["IncludePaths"]);
		Assert.Equal("config.h", newProperties["ForcedIncludes"]);
		// PreprocessorDefinitions was already present, so it keeps LINUX and the base's DEBUG=1 is
		// not taken.
		Assert.Equal("LINUX", newProperties["PreprocessorDefinitions"]);
	}

	[Fact]
	public void WithoutAnotherMakeConfigurationNothingIsCopied()
	{
		var newProperties = new Dictionary<string, string>();
		var newConfiguration = MakeConfiguration("Debug-Linux|Win32", newProperties);
		var project = MemoryExplorerTests.Answering<IVCProject>.Make((method, args) => method == "get_Configurations" ? new IVCConfiguration[] { newConfiguration } : null);

		MultipleProjectPropertiesEditModel.CopyAdvancedPropertiesAsAPI(project, newConfiguration);

		// Every set_ call writes into the dictionary, so an empty dictionary shows the copy made
		// no set_ call at all.
		Assert.Empty(newProperties);
	}

	// Debug via CMake extends the command it is given: the preset's own action stays as saved, and a
	// CMake on a remote host is run as the preset names it.
	[Fact]
	public void TheCMakeRunOfARemotePresetIsACopyWithItsOwnCommand()
	{
		var action = new CommandLineAction { Command = "cmake", Arguments = "-S src -B build", RemoteHost = new RemoteHostSettings { HostName = "pi", UserName = "user", Transport = TransportType.SSH } };

		var command = ((ICommandLineBuilder)new CommandLineBuilders()).CreateCMakeCommandLine(action, true);
		command.AppendArguments("--debug-server-port=2020");

		// The builder returns a new object, so AppendArguments on it leaves action.Arguments at
		// "-S src -B build".
		Assert.NotSame(action, command);
		Assert.Equal("cmake", command.Command);
		Assert.Equal("-S src -B build --debug-server-port=2020", command.Arguments);
		Assert.Equal("-S src -B build", action.Arguments);
	}
}
