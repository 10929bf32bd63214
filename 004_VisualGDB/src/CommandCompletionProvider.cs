/*
 * Offers GDB command completion in a text editor. The provider checks that a GDB session is
 * running, the caret is at the end and the setting is on, then asks the session to complete the
 * whole text and wraps the results in a completion session. That session runs a background thread
 * that waits on a semaphore. Each text change stores the typed text, releases the semaphore and
 * filters the current candidates at once, while the thread revalidates, refetches from GDB and
 * posts the result to the UI dispatcher. Cancel or Commit ends the thread by setting a flag and
 * releasing once more.
 */
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.WPF.SmartTextEditors;
using System;
using System.Linq;
using System.Threading;
using VisualGDB.Backend;
#pragma warning disable 0067

class CommandCompletionProvider : IBasicCompletionProvider
{
	GdbCompletionHost m_Host;

	public CommandCompletionProvider(GdbCompletionHost host)
	{
		m_Host = host;

	}

	/// <summary>
	/// Returns false with a user-facing reason when the text holds '$', or when its first word (the
	/// text before the first space) is a case-insensitive prefix of an entry in the non-completable
	/// list; otherwise returns true with a null reason. Text with no space skips the list check.
	/// </summary>
	private static bool GdbDoesNotSupportCompletionForThis(string text, out string reason)
	{
		if (text.Contains("$"))
		{
			reason = "GDB does not support completion of the register expressions";
			return false;
		}

		int space = text.IndexOf(' ');
		if (space != -1)
		{
			string firstWord = text.Substring(0, space);
			foreach (string s in RegularExpressionCollection.Instance.GDB.NonCompletableCommands.EnsureNotNull())
				if (s.StartsWith(firstWord, StringComparison.InvariantCultureIgnoreCase))
				{
					reason = "The '" + s + "' command has no completion suggestions because it has target-specific arguments";
					return false;
				}
		}

		reason = null;
		return true;
	}

	/// <summary>
	/// Returns null unless all three conditions hold. Any exception from validation or from GDB is
	/// swallowed and also yields null, and index is never changed.
	/// </summary>
	public IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int index, char addedChar)
	{

		if (m_Host?.Session?.IsRunning == true && index == text.Length && AppHost.ActionRunner.Settings.Common.GDBSession.EnableCommandCompletion)
			try
			{
				if (!GdbDoesNotSupportCompletionForThis(text, out var reason))
					return null;

				// The whole text is completed, so the session starts at index 0 and a commit
				// replaces the whole line.
				var suggestions = m_Host.Session.CompleteExpression(text);
				if (!suggestions.IsNullOrEmpty())
					return new GdbCompletionSession(m_Host.Session, suggestions);
			}
			catch
			{
			}

		return null;
	}

	public abstract class CompletionSessionBase : ObservableBase, IBasicCompletionSessionWithBackgroundUpdates
	{
		private string[] m_Suggestions;
		private readonly int m_SessionStartIndex;
		/// <summary>
		/// Each Release lets the worker thread run one fetch-and-filter pass.
		/// </summary>
		private Semaphore m_Semaphore = new Semaphore(0, int.MaxValue);
		private bool m_SessionFinished;
		private string m_LastText;
		private string m_EmptyText = k_SuggestionFilteringEmptyText;
		private const string k_SuggestionFilteringEmptyText = "No GDB commands match the currently entered text";
		private UiDispatcher m_Dispatcher;
		private BasicCompletionSuggestion[] m_FilteredSuggestions;
		
		public string EmptyText
		{
			get { return m_EmptyText; }
			private set { m_EmptyText = value; OnPropertyChanged(nameof(EmptyText)); }
		}
		public event EventHandler<CompletionSelectionUpdatedEventArgs> SelectionUpdated;

		public BasicCompletionSuggestion[] FilteredSuggestions
		{
			get { return m_FilteredSuggestions; }
			set { m_FilteredSuggestions = value; OnPropertyChanged(nameof(FilteredSuggestions)); }
		}

		protected abstract string[] FetchCandidates(string startingFrom);

		protected abstract bool TryValidateInput(string text, out string reason);

		public CompletionSessionBase(UiDispatcher dispatcher, string[] suggestions, int startIndex = 0)
		{
			m_Dispatcher = dispatcher;
			m_Suggestions = suggestions;
			m_SessionStartIndex = startIndex;
			// The worker first filters the given suggestions and then blocks; with null
			// suggestions, the extra release makes it fetch candidates right away.
			new Thread(CompletionThreadWorker).Start();
			if (suggestions == null)
				m_Semaphore.Release();
		}

		void CompletionThreadWorker()
		{
			while (!m_SessionFinished)
			{
				try
				{
					UpdateFilteredSuggestions();
				}
				catch
				{
				}

				m_Semaphore.WaitOne();

				if (m_SessionFinished)
					break;
				try
				{
					SuggestionFilteringResult result;

					// Reads m_LastText, which UpdateItems writes on another thread. A valid text
					// replaces the candidates from GDB, while an invalid one clears them and its
					// reason becomes the empty-list message.
					if (TryValidateInput(m_LastText ?? "", out string reason))
						m_Suggestions = FetchCandidates(m_LastText ?? "");
					else
						m_Suggestions = null;
					EmptyText = reason ?? k_SuggestionFilteringEmptyText;
					result = UpdateFilteredSuggestions();
					m_Dispatcher.InvokeAsync(() =>
					{
						try
						{
							SelectionUpdated?.Invoke(this, new CompletionSelectionUpdatedEventArgs { Result = result });
						}
						catch
						{
						}
					}, DispatchPriority.Normal);
				}
				catch
				{
				}
			}
		}

		public void Cancel()
		{
			// Release wakes the worker so it sees the flag and exits instead of waiting.
			m_SessionFinished = true;
			m_Semaphore.Release();
		}

		public void Commit(ref string fullText, ref int index, BasicCompletionSuggestion selectedSuggestion, char commitChar)
		{
			m_SessionFinished = true;
			m_Semaphore.Release();

			if (ShouldCommitSuggestion(fullText, index, selectedSuggestion?.RawValue, commitChar))
			{
				// Keeps the text before the start index and replaces the rest, e.g. start 0, "inf"
				// and suggestion "info" give "info" with index 4.
				fullText = fullText.Substring(0, m_SessionStartIndex) + selectedSuggestion.RawValue;
				index = m_SessionStartIndex + selectedSuggestion.RawValue.Length;
			}
		}

		private bool ShouldCommitSuggestion(string fullText, int index, string rawValue, char commitChar)
		{
			if (rawValue == null)
				return false;
			// Only Tab or a zero character commits; any other commit character leaves the text
			// unchanged.
			return commitChar == '\t' || commitChar == 0;
		}

		private SuggestionFilteringResult UpdateFilteredSuggestions()
		{
			var newText = m_LastText ?? "";
			// Applies a case-insensitive prefix filter; an empty result becomes null, and the
			// result selects the first item, or -1 when nothing matches.
			FilteredSuggestions = m_Suggestions?.Where(s => s.StartsWith(newText, StringComparison.OrdinalIgnoreCase))?.ArraySelect(s => new BasicCompletionSuggestion { DisplayText = s, RawValue = s })?.NullIfEmpty();
			return new SuggestionFilteringResult
			{
				Index = FilteredSuggestions.IsNullOrEmpty() ? -1 : 0,
				IsSolidMatch = true,
			};
		}

		public SuggestionFilteringResult UpdateItems(string fullText, int newMaxIndex, PortableTextChangedEventArgs eventArgs)
		{
			if (fullText == null || newMaxIndex < m_SessionStartIndex || newMaxIndex > fullText.Length)
			{
				return new SuggestionFilteringResult {Action = CompletionSessionAction.Cancel};
			}

			// Takes the text from the start index up to newMaxIndex, e.g. start 0, "info r" and
			// max 4 give "info".
			m_LastText = fullText.Substring(m_SessionStartIndex, newMaxIndex - m_SessionStartIndex);
				

			if (!string.IsNullOrEmpty(m_LastText) && !Lexer2.IsIdentifier(m_LastText))
				return new SuggestionFilteringResult { Action = CompletionSessionAction.CancelAndMaybeReopen };
			// Queues a background refetch, then filters the current candidates at once so the list
			// updates before GDB answers.
			m_Semaphore.Release();
			return UpdateFilteredSuggestions();
		}
	}

	public class GdbCompletionSession : CompletionSessionBase
	{
		private GdbSession2 m_Session;

		public GdbCompletionSession(GdbSession2 session, string[] suggestions)
			: base(AppHost.ActionRunner.UiDispatcher, suggestions)
		{
			m_Session = session;
		}

		/// <summary>
		/// Fetches from the running session, using the same validation rule as the provider.
		/// </summary>
		protected override string[] FetchCandidates(string startingFrom)
		{
			return m_Session.CompleteExpression(startingFrom);
		}

		protected override bool TryValidateInput(string text, out string reason)
		{
			return CommandCompletionProvider.GdbDoesNotSupportCompletionForThis(text, out reason);
		}
	}
}
