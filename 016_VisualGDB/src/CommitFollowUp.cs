using System;
using System.Runtime.CompilerServices;

/// <summary>
/// What a completion commit leaves for the typing command that caused it (006
/// CodeCompletionSource's TryCommit): whether the command counts as finished (its Tab or Return
/// then goes on to the later command handlers, such as a snippet waiting for Tab), whether
/// parameter info is to be shown, and the opening bracket the commit took over. The command
/// handler of a source opens the follow-up (Begin) for the time the typed command runs and reads it
/// when the command is done; a commit outside such a command has no follow-up (GetCurrent gives
/// null).
/// </summary>
public class CommitFollowUp
{
	public class Decision
	{
		public bool Finished;

		/// <summary>
		/// A commit by Tab finishes the command, so that the Tab reaches the later handlers.
		/// </summary>
		public static Decision Create(char typedChar, bool confirmed) => new Decision { Finished = confirmed && typedChar == '\t' };
	}

	static readonly ConditionalWeakTable<object, CommitFollowUp> _Current = new ConditionalWeakTable<object, CommitFollowUp>();

	public Decision Flags = new Decision();
	public bool ShowParameterInfo;
	public char TriggerChar;

	public static CommitFollowUp GetCurrent(object source)
	{
		lock (_Current)
			return _Current.TryGetValue(source, out var followUp) ? followUp : null;
	}

	/// <summary>
	/// Opens the follow-up of a typed command of source; disposing the result closes it.
	/// </summary>
	public static IDisposable Begin(object source, out CommitFollowUp followUp)
	{
		var created = followUp = new CommitFollowUp();
		lock (_Current)
		{
			_Current.Remove(source);
			_Current.Add(source, created);
		}
		return new ActionDisposable(() =>
		{
			lock (_Current)
			{
				if (_Current.TryGetValue(source, out var current) && current == created)
					_Current.Remove(source);
			}
		});
	}
}
