/*
 * Wraps one parser handle with a reference count so that several holders can share it. Acquire
 * hands out SessionReference objects, and disposing the last one disposes the parser. TryRefresh
 * brings the parser up to date with the service's change counter and skips repeat work within one
 * second.
 */
using System;
using System.Threading;

class SearchSession : IDisposable
{
	int m_RefCount;
	public readonly ClangSourceAnalyzer Context;
	readonly RdbParser m_Parser;
	readonly CodeSenseBackend m_Backend;
	static int s_LastId;
	public readonly int Id;
	DateTime m_LastRefreshTime;
	long m_LastChangeCounter = -1;

	public SearchSession(CodeSenseBackend backend, ClangSourceAnalyzer context, RdbParser parser)
	{
		Context = context;
		m_Backend = backend;
		m_Parser = parser;
		// Taken atomically, so each session gets a distinct Id.
		Id = Interlocked.Increment(ref s_LastId);
	}

	public bool Validate()
	{
		return m_Backend.HasCompleteParse(m_Parser);
	}

	public void Dispose()
	{
		try
		{
			m_Parser.Dispose();
		}
		catch
		{
		}
	}

	public static SessionReference Acquire(SearchSession session)
	{
		if (session == null)
			return null;
		return new SessionReference(session);
	}

	internal RdbParser GetHandle()
	{
		return m_Parser;
	}

	internal bool TryRefresh(ClangIntelliSenseService service, bool requireComplete)
	{
		var parser = m_Parser;
		if (parser == null)
			return false;

		long counter = service.ChangeCounter;
		// With no change since the last refresh and under one second elapsed, it reports success
		// without touching the parser.
		if (counter == m_LastChangeCounter && (DateTime.Now - m_LastRefreshTime).TotalSeconds < 1)
			return true;

		if (!parser.TryUpdate())
			return false;
		// A failure leaves the counter and time unchanged, so the next call tries the update
		// again.
		if (requireComplete && !parser.IsComplete())
			return false;

		m_LastChangeCounter = counter;
		m_LastRefreshTime = DateTime.Now;
		return true;
	}

	public class SessionReference : IDisposable
	{
		SearchSession m_Session;

		public SearchSession Session => m_Session;

		public SessionReference(SearchSession session)
		{
			m_Session = session;
			Interlocked.Increment(ref m_Session.m_RefCount);
		}

		public void Dispose()
		{
			// Exchange makes a second Dispose, such as the finalizer's, do nothing, so each
			// reference decrements the count once.
			var session = Interlocked.Exchange(ref m_Session, null);
			if (session != null && Interlocked.Decrement(ref session.m_RefCount) == 0)
				session.Dispose();
		}

		~SessionReference()
		{
			Dispose();
		}

		public SessionReference Duplicate()
		{
			return new SessionReference(m_Session);
		}

		public CodeSenseBackend.SymbolMatch Query(SearchTargetKind kind, string text, bool exactMatch, SearchFlags flags)
		{
			// Null when this reference was disposed or the parser returned no result.
			var result = m_Session?.GetHandle()?.Search(kind, text, exactMatch, (int)flags);
			if (result == null)
				return null;
			return new CodeSenseBackend.SymbolMatch() { Kind = kind, Matches = result.GetMatches() };
		}
	}
}
