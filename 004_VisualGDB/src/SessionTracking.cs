using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Session;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The AI engine's record of its editing sessions (AIEngine.Observers): each session gets an
/// observer when it is made, which counts the steps that the session started and finished and the
/// errors that were attached to them, and which adds its figures to the totals here when the
/// session ends (kept when the session ended with AI edits that the user did not reject).
/// </summary>
internal class SessionTracking
{
	readonly object _Sync = new object();
	readonly List<SessionObserver> _ActiveSessions = new List<SessionObserver>();

	/// <summary>
	/// Sessions that have ended, and of them those whose AI edits were kept.
	/// </summary>
	public int EndedSessions { get; private set; }
	public int SessionsWithKeptEdits { get; private set; }

	/// <summary>
	/// Steps of ended sessions: started, finished, and the build errors attached to them.
	/// </summary>
	public int StartedSteps { get; private set; }
	public int CompletedSteps { get; private set; }
	public int AttachedErrors { get; private set; }

	/// <summary>
	/// Raised (on the thread that ended the session) after a session's figures were added.
	/// </summary>
	public event EventHandler<SessionObserver> SessionEnded;

	/// <summary>
	/// The observers of the sessions that have not ended yet.
	/// </summary>
	public SessionObserver[] ActiveSessions
	{
		get
		{
			lock (_Sync)
				return _ActiveSessions.ToArray();
		}
	}

	public SessionObserver CreateObserver(SessionBase session)
	{
		var observer = new SessionObserver(this, session);
		lock (_Sync)
			_ActiveSessions.Add(observer);
		return observer;
	}

	/// <summary>
	/// Drops the observer of a session that was closed without ending it (a session that ran no
	/// step): it leaves the active sessions and adds nothing to the totals.
	/// </summary>
	public void Forget(SessionBase session)
	{
		lock (_Sync)
			_ActiveSessions.RemoveAll(o => o.Session == session);
	}

	/// <summary>
	/// Starts the record again: no active sessions and all totals zero (AIEngine.Reset).
	/// </summary>
	public void Clear()
	{
		lock (_Sync)
		{
			_ActiveSessions.Clear();
			EndedSessions = SessionsWithKeptEdits = StartedSteps = CompletedSteps = AttachedErrors = 0;
		}
	}

	void OnSessionEnded(SessionObserver observer)
	{
		lock (_Sync)
		{
			// A session is counted once, even if it is closed again.
			if (!_ActiveSessions.Remove(observer))
				return;

			EndedSessions++;
			if (observer.EditsKept)
				SessionsWithKeptEdits++;
			StartedSteps += observer.StartedSteps;
			CompletedSteps += observer.CompletedSteps;
			AttachedErrors += observer.AttachedErrors;
		}

		SessionEnded?.Invoke(this, observer);
	}

	/// <summary>
	/// Follows one session: AIEditSession reports each step that it starts and finishes, and its
	/// end.
	/// </summary>
	public class SessionObserver
	{
		readonly SessionTracking _Owner;

		public readonly SessionBase Session;
		public readonly DateTime StartTime = DateTime.Now;

		public int StartedSteps { get; private set; }
		public int CompletedSteps { get; private set; }
		public int AttachedErrors { get; private set; }

		/// <summary>
		/// The request of the step that was started last; null before the first step.
		/// </summary>
		public ScopedAIEditingRequest LastRequest { get; private set; }

		public bool IsEnded { get; private set; }
		public bool EditsKept { get; private set; }

		internal SessionObserver(SessionTracking owner, SessionBase session)
		{
			_Owner = owner;
			Session = session;
		}

		public void OnStepStarted(ScopedAIEditingRequest request, ActionableReference[] attachedErrors)
		{
			LastRequest = request;
			StartedSteps++;
			AttachedErrors += attachedErrors?.Length ?? 0;
		}

		public void OnStepCompleted()
		{
			CompletedSteps++;
		}

		public void OnSessionEnded(bool editsKept)
		{
			if (IsEnded)
				return;
			IsEnded = true;
			EditsKept = editsKept;
			_Owner.OnSessionEnded(this);
		}
	}
}
