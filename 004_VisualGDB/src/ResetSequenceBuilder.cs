using System.Collections.Generic;
using BSPEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The board-specific reset sequence that the device terminal of an Arduino project sends when
/// it opens (steps of the serial connection separated by ';': DTR, !DTR, RTS, !RTS, WAIT), so
/// that the board restarts the sketch and its first output is seen. Null for a board that is not
/// reset over its serial port.
/// </summary>
internal static class ResetSequenceBuilder
{
	public static string Create(ArduinoProjectIDEInfo info)
	{
		if (info?.ArduinoVariables == null)
			return null;

		Dictionary<string, string> variables = PropertyDictionary.ReadPropertyDictionary(info.ArduinoVariables);
		string tool, core, protocol;
		variables.TryGetValue("upload.tool", out tool);
		variables.TryGetValue("build.core", out core);
		variables.TryGetValue("upload.protocol", out protocol);

		// ESP8266/ESP32 boards: RTS drives the reset (EN) line and DTR the boot mode pin, so the
		// chip is reset with the boot pin released and starts the sketch.
		if ((tool ?? "").StartsWith("esptool") || core == "esp8266" || core == "esp32")
			return "!DTR;RTS;WAIT;!RTS";

		// Boards with a serial bootloader (the AVR boards) reset on a pulse of DTR.
		if (protocol == "arduino" || protocol == "stk500v1" || protocol == "stk500v2" || protocol == "wiring")
			return "DTR;WAIT;!DTR";

		return null;
	}
}
