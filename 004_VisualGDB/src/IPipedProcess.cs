using System;

/// <summary>
/// A process whose output goes to a <see cref="DeviceTarget"/> as raw text and whose input takes
/// raw text.
/// </summary>
public interface IPipedProcess : IDisposable
{
	/// <summary>
	/// Sends Ctrl+C (or its equivalent); false when it cannot be sent.
	/// </summary>
	bool SendInterrupt();
	void WriteText(string text);
	bool IsRunning { get; }
}
