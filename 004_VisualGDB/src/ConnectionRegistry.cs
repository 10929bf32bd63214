/*
 * Keeps a set of connection handles that callers add and remove. CloseAll disposes each handle,
 * ignores any exception that disposal throws, and then empties the set.
 */
using System.Collections.Generic;

public class ConnectionRegistry
{
	readonly HashSet<ConnectionHandle> _Connections = new HashSet<ConnectionHandle>();

	internal void AddConnection(ConnectionHandle handle)
	{
		// Adding a handle that is already in the set leaves the set unchanged.
		_Connections.Add(handle);
	}

	internal void RemoveConnection(ConnectionHandle handle)
	{
		_Connections.Remove(handle);
	}

	internal void TrackConnection(ConnectionHandle handle)
	{
		_Connections.Add(handle);
	}

	public override string ToString()
	{
		return string.Format("{0} connections", _Connections.Count);
	}

	public void CloseAll()
	{
		foreach (var handle in _Connections)
		{
			try
			{
				handle.Dispose();
			}
			catch
			{
			}
		}
		_Connections.Clear();
	}
}
