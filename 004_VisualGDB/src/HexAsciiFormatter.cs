/*
 * Formats a single byte for Live Watch as a hex value with its character appended, while
 * comparison and parsing are not supported.
 */
using System;
using VisualGDBExtensibility.LiveWatch;

internal class HexAsciiFormatter : IDeprecatedLiveWatchFormatter, ILiveWatchFormatter, ILiveWatchFormatter2
{
	public int ByteCount => 1;

	public ScalarVariableType Type => ScalarVariableType.Undefined;

	public string ID => "com.dravidor.string";

	public string Name => "HEX+ASCII";

	public bool Compare(ScalarCondition c, byte[] bytes)
	{
		return false;
	}

	public string FormatValue(byte[] bytes)
	{
		byte b = bytes[0];
		string text = $"0x{b:x2}";
		// Only codes 32 through 127 get a character; for example 65 gives "0x41 'A'", while 10
		// gives just "0x0a".
		if (b >= 32 && b <= 127)
		{
			text += $" '{(char)b}'";
		}
		return text;
	}

	public byte[] Parse(string s)
	{
		throw new NotSupportedException();
	}

	public double ToNumber(byte[] bytes)
	{
		return bytes[0];
	}

	public object ToNumber2(byte[] bytes)
	{
		return bytes[0];
	}

	public ulong ToUlong(byte[] bytes)
	{
		return bytes[0];
	}
}
