/*
 * Connectable source that exposes its EndpointInfo, a connection flag and a Disconnected event.
 */
using System;

public interface IRemoteSource : IConnectable
{
	bool IsConnected { get; }
	event EventHandler Disconnected;
	EndpointInfo Endpoint { get; }
}
