using System;
using VisualGDB.GUI.Portable.Debugging.Models;

public class LogEntry2
{
	public string text;
	public string rawText;
	public GdbStreamKind kind;
	public GdbEventTarget source;
	public bool isUserCommand;
	public DateTime timestamp;

	public bool IsFinal => kind == GdbStreamKind.Result || kind == GdbStreamKind.Done || kind == GdbStreamKind.LogMessage;

	public string GetTextForView(GDBConsoleViewFilter viewMode)
	{
		// The raw view shows rawText; every other view shows parsed text, and a null field hides
		// the record in that view.
		string result = viewMode != GDBConsoleViewFilter.RawGDBOutput ? text : rawText;
		if (result == null)
			return null;

		switch (viewMode)
		{
			case GDBConsoleViewFilter.UserCommandsOnly:
				if (isUserCommand)
					return null;
				break;
			case GDBConsoleViewFilter.UserCommandsAndErrors:
				// In this view utility records are shown only when highlighted, a log message or a
				// failure.
				if (isUserCommand)
					if (kind != GdbStreamKind.Highlighted && kind != GdbStreamKind.LogMessage && kind != GdbStreamKind.Error)
						return null;
				break;
			default:
				break;
		}
		return result;
	}


	public override string ToString()
	{
		return text;
	}

	public BrushKind2 GetStyle()
	{
		if (source == GdbEventTarget.Secondary)
			return BrushKind2.Dimmed;
		switch (kind)
		{
			case GdbStreamKind.Notice:
			case GdbStreamKind.LogMessage:
			case GdbStreamKind.Warning:
				return BrushKind2.Warning;
			case GdbStreamKind.Error:
				return BrushKind2.Error;
			case GdbStreamKind.Highlighted:
				return BrushKind2.Highlight;
			case GdbStreamKind.Done:
				return BrushKind2.Success;
			default:
				return BrushKind2.Normal;
		}
	}
}
