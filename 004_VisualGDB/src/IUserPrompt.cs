using MeldeTia.Settings;

/// <summary>
/// Asks the user a question on behalf of a document's AI edits (CreateOptions.ConfirmRevert;
/// the IDE's message boxes).
/// </summary>
public interface IUserPrompt
{
	/// <summary>
	/// The GUI thread that the questions must be asked from.
	/// </summary>
	UiDispatcher Invoker { get; }

	/// <summary>
	/// A yes/no/cancel question: true for yes, false for no, null when cancelled.
	/// </summary>
	bool? AskUser(string question);

	/// <summary>
	/// Asks the question unless the setting already says Yes or No, and stores the answer in the
	/// setting; the result says whether the answer is to be kept for the next time.
	/// </summary>
	bool ResolveYesNoAsk(ref YesNoAsk setting, string question);
}
