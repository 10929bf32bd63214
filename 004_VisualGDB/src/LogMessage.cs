using System;

/// <summary>
/// One message of the object tree's log.
/// </summary>
public class LogMessage
{
	public LogMessage(string text)
	{
		Text = text;
		Time = DateTime.Now;
	}

	public string Text { get; }

	public DateTime Time { get; }
}
