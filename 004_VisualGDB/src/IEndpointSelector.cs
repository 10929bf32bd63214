using System;
using System.ComponentModel;

/// <summary>
/// The endpoint list of a device terminal: the endpoints found (Endpoints), the one chosen
/// (SelectedEndpoint; EndpointSelected runs before the choice is taken and may veto it by
/// throwing) and whether the list is open (the ports are scanned only then).
/// </summary>
public interface IEndpointSelector : INotifyPropertyChanged
{
	ITerminalEndpoint[] Endpoints { get; }

	ITerminalEndpoint SelectedEndpoint { get; set; }

	bool EndpointSelectorOpen { get; set; }

	event Action<ITerminalEndpoint> EndpointSelected;
}
