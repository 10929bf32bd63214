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
	/// <summary>
	/// A note that belongs to the message before it, shown below that message.
	/// </summary>
	WithPrecedingLine = 4,
	/// <summary>
	/// Reported by the quick background check, which a real build may not confirm.
	/// </summary>
	ProbablyOnlyInQuickCheck = 8,
}
