using System;

/// <summary>
/// An open device connection (a serial port, a socket) that a ConnectionRegistry closes together
/// with the others.
/// </summary>
public class ConnectionHandle : IDisposable
{
	readonly IDisposable _Connection;

	public ConnectionHandle(IDisposable connection)
	{
		_Connection = connection;
	}

	public void Dispose() => _Connection.Dispose();
}
