using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using ZalmeZa.Commands;
using ZalmeZa.Terminal.LowLevel;

/// <summary>
/// Uploads a built Arduino sketch with the upload tool of the board: the command is the board's
/// upload recipe (tools.&lt;upload.tool&gt;.upload.pattern) with the build properties of the
/// project and the serial port of its Arduino settings filled in.
/// </summary>
internal class ArduinoUploader
{
	readonly PathSegments context;
	readonly Dictionary<string, string> properties;
	string comPort;

	/// <summary>
	/// The serial port that the sketch is uploaded over; set by Prepare.
	/// </summary>
	public string ComPort => comPort;

	ArduinoUploader(PathSegments context, Dictionary<string, string> properties)
	{
		this.context = context;
		this.properties = properties;
	}

	public static ArduinoUploader Create(PathSegments context, Dictionary<string, string> properties)
	{
		if (context == null)
			throw new Exception("The Arduino project has no build context yet");
		return new ArduinoUploader(context, properties);
	}

	/// <summary>
	/// Takes the COM port from the Arduino settings of the project; without one, the only serial
	/// port of this machine.
	/// </summary>
	public void Prepare()
	{
		var extension = (context.Configuration.Build as ArduinoBuildSubsystemSettings)?.Extension as ArduinoBuildSubsystemSettingsExtension;
		comPort = extension?.COMPort;
		if (string.IsNullOrEmpty(comPort))
			comPort = DetectComPort();
	}

	/// <summary>
	/// The upload command of the board. The properties of the upload tool (tools.&lt;tool&gt;.*)
	/// stand beside the board's under their short names; verbose selects upload.params.verbose
	/// over upload.params.quiet for {upload.verbose}.
	/// </summary>
	public CommandLineAction BuildCommand(bool verbose)
	{
		string tool;
		if (!properties.TryGetValue("upload.tool", out tool) || string.IsNullOrEmpty(tool))
			throw new Exception("The selected Arduino board does not define an upload tool (upload.tool)");

		var variables = new Dictionary<string, string>(properties);
		string prefix = "tools." + tool + ".";
		foreach (var kv in properties.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
			variables[kv.Key.Substring(prefix.Length)] = kv.Value;

		variables["serial.port"] = comPort;
		variables["serial.port.file"] = comPort;
		string verbosity;
		variables["upload.verbose"] = variables.TryGetValue(verbose ? "upload.params.verbose" : "upload.params.quiet", out verbosity) ? verbosity : "";

		string pattern;
		if (!variables.TryGetValue("upload.pattern", out pattern) || string.IsNullOrEmpty(pattern))
			throw new Exception("The upload tool " + tool + " of the selected Arduino board has no upload recipe (upload.pattern)");

		// Variables can refer to other variables; expansion stops after 100 passes so that a
		// value that refers to itself cannot loop forever.
		for (int i = 0; pattern.Contains("{") && i < 100; i++)
			pattern = VariableExpander.Expand(pattern, VariableExpander.BraceSyntax, variables, null, null);

		List<string> arguments = KeyValueSplitter.SplitArguments(pattern);
		if (arguments.Count == 0)
			throw new Exception("The upload recipe of " + tool + " is empty");

		return new CommandLineAction
		{
			Command = arguments[0].Trim('"'),
			Arguments = string.Join(" ", arguments.Skip(1)),
			WorkingDirectory = context.ProjectDirectory,
		};
	}

	/// <summary>
	/// The serial port that the Arduino board is connected to: the only serial port of this
	/// machine. With none or several, the user is asked to choose it in the project settings.
	/// </summary>
	public static string DetectComPort()
	{
		COMPortInfo[] ports = LowLevelSerialPortScanner.EnumerateSerialPortsNative();
		if (ports.Length == 0)
			throw new Exception("No COM ports found. Please connect your Arduino board and try again.");
		if (ports.Length > 1)
			throw new Exception("Multiple COM ports found (" + string.Join(", ", ports.Select(p => p.Port)) + "). Please specify the Arduino COM port on the Arduino Project settings page of VisualGDB Project Properties.");
		return ports[0].Port;
	}
}
