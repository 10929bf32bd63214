using System;
using System.Threading;

internal class NullTerminal : TransportBase, CommandArgs2, IDisposable
{
    readonly string m_name;
    EventHandler m_disconnectedEvent;

    public NullTerminal( string name )
	{
        m_name = name;
    }

    public string SessionName
	{
        get { return m_name; }
    }

    public bool IsReady
	{
        // Reports ready unconditionally, since no connection has to be established first.
        get { return true; }
    }

    /// <summary>
    /// Incoming text is discarded.
    /// </summary>
    public void SendText( string text )
	{
	}

	public void TerminateProgram()
	{
		// Passes a null exit code to ReportExit.
		ReportExit( default( int? ) );
	}

    public bool SendBreak()
	{
		// Returning false signals that no break was delivered.
		return false;
	}

	public void Dispose()
	{
	}

	public event EventHandler Closed
	{
		add
		{
			EventHandler original, comparand, changed;

			original = m_disconnectedEvent;
			// Retries until no other thread replaced the delegate between the read and the swap,
			// so concurrent subscriptions are not lost.
			do {
				comparand = original;
				changed = (EventHandler)Delegate.Combine( comparand, value );
				original = Interlocked.CompareExchange( ref m_disconnectedEvent, changed, comparand );
			} while (original != (object)comparand );
		}
		remove
		{
			EventHandler original, comparand, changed;

			original = m_disconnectedEvent;
			// Same compare-exchange retry as add, so concurrent removals are not lost.
			do {
				comparand = original;
				changed = (EventHandler)Delegate.Remove( comparand, value );
				original = Interlocked.CompareExchange( ref m_disconnectedEvent, changed, comparand );
			} while (original != (object)comparand );
		}
	}

	public void Disconnect( string data )
	{
		// Reports the data as output before raising Closed.
		ReportOutput( data, false );
		// Does nothing when there are no subscribers.
		m_disconnectedEvent?.Invoke(this, EventArgs.Empty);
	}
}
