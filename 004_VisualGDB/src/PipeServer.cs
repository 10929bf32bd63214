using System;
using System.IO.Pipes;
using System.Threading;

/// <summary>
/// Serves a named pipe of this machine: each client that connects is handed to the handler, on a
/// thread of its own, as a PipeConnection (016's test host session takes the test executor's
/// requests this way). Dispose stops accepting clients.
/// </summary>
public class PipeServer : IDisposable
{
	readonly string _Name;
	readonly Action<PipeConnection> _Handler;
	readonly bool _MultipleClients;
	volatile bool _Disposed;
	NamedPipeServerStream _Listening;

	/// <summary>
	/// When set (the default), a client's connection is closed once the handler returns;
	/// otherwise the handler keeps it.
	/// </summary>
	public bool OwnsClientStream { get; set; } = true;

	/// <param name="multipleClients">Keep accepting clients after the first one.</param>
	public PipeServer(string name, Action<PipeConnection> handler, bool multipleClients)
	{
		_Name = name;
		_Handler = handler;
		_MultipleClients = multipleClients;
		new Thread(AcceptClients) { IsBackground = true, Name = "Pipe server " + name }.Start();
	}

	void AcceptClients()
	{
		do
		{
			NamedPipeServerStream pipe;
			try
			{
				pipe = _Listening = new NamedPipeServerStream(_Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				if (_Disposed)
				{
					pipe.Dispose();
					return;
				}
				pipe.WaitForConnection();
			}
			catch (Exception) when (_Disposed)
			{
				return;
			}

			var connection = new PipeConnection(pipe);
			new Thread(() => Serve(connection)) { IsBackground = true }.Start();
		} while (_MultipleClients && !_Disposed);
	}

	void Serve(PipeConnection connection)
	{
		try
		{
			_Handler(connection);
		}
		finally
		{
			if (OwnsClientStream)
				connection.Dispose();
		}
	}

	public void Dispose()
	{
		_Disposed = true;
		try
		{
			// A server still waiting for its client is not connected: closing it ends the wait.
			var listening = _Listening;
			if (listening != null && !listening.IsConnected)
				listening.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}
	}
}
