using System;

/// <summary>
/// What a build message reader did with a line. A line that is not accepted (Error) is not part of
/// the message: the message ends before it and the line is offered to the other readers.
/// </summary>
[Flags]
public enum ParseResult2
{
	Error = 0,
	Rejected = Error,
	DiscardTheLine = Error,

	/// <summary>
	/// The line belongs to the message; more lines may follow.
	/// </summary>
	AcceptedButPossibleContinuation = 1,
	Accepted = AcceptedButPossibleContinuation,
	ContinueWithoutInterruption = AcceptedButPossibleContinuation,

	/// <summary>
	/// The message read so far is complete; when the next line is not accepted, it is reported.
	/// </summary>
	Complete = 2,
	InterruptedAfterThisLine = Complete,
	LineConsumed = Complete,

	/// <summary>
	/// The line carries the main text of the message.
	/// </summary>
	MessageStart = 4,
	MessageCreated = MessageStart,

	/// <summary>
	/// The message ends with this line and is reported at once.
	/// </summary>
	PerformInterruptingOperationsAfter = 8,
}
