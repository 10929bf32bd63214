using System;

/// <summary>
/// How a structured build message is presented.
/// </summary>
[Flags]
public enum MessageFlags
{
	None = 0,
	/// <summary>
	/// The text may be wrapped to fit the message list.
	/// </summary>
	WrapMessage = 1,
	/// <summary>
	/// Later notes may be attached below this message.
	/// </summary>
	ContinuationParent = 2,
}
