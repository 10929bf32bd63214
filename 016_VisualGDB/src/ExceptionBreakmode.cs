using System.Collections.Generic;

/// <summary>
/// The signals the IDE's exception settings name, and whether the program stops at each (GDB's
/// "handle SIGNAL stop print|nostop noprint"). Settings made before the program starts are applied when it
/// starts; later ones at once.
/// </summary>
public class ExceptionBreakmode
{
	readonly DebugSessionWrapper m_Session;
	readonly Dictionary<string, bool> m_Stops = new Dictionary<string, bool>();
	bool m_Applied;

	public ExceptionBreakmode(DebugSessionWrapper session)
	{
		m_Session = session;
	}

	/// <summary>
	/// Forgets every setting; GDB keeps the ones it already has until they are set again.
	/// </summary>
	public void RemoveAll()
	{
		lock (m_Stops)
			m_Stops.Clear();
	}

	/// <summary>
	/// null removes the setting for the signal.
	/// </summary>
	public void SetExceptionState(string name, bool? stop)
	{
		lock (m_Stops)
		{
			if (stop == null)
			{
				m_Stops.Remove(name);
				return;
			}

			m_Stops[name] = stop.Value;
			if (!m_Applied)
				return;
		}

		Apply(name, stop.Value);
	}

	public bool? GetExceptionState(string name)
	{
		lock (m_Stops)
			return m_Stops.TryGetValue(name, out bool stop) ? stop : null;
	}

	internal void ApplyAll()
	{
		KeyValuePair<string, bool>[] stops;
		lock (m_Stops)
		{
			m_Applied = true;
			stops = new List<KeyValuePair<string, bool>>(m_Stops).ToArray();
		}

		foreach (var s in stops)
			Apply(s.Key, s.Value);
	}

	void Apply(string name, bool stop)
	{
		m_Session.Session.SetSignalHandling(name, stop, stop, null);
	}
}
