/*
 * Builds terminal connection sessions from saved connection settings. Create checks the settings
 * type and returns a factory whose delegate makes a serial session or a TCP session each time it
 * is called, or returns null for any other kind. Host and COM port names can contain variables,
 * which are expanded through the optional resolver. The TCP session expands its host again on
 * every read, so Open, StatusMessage and GetDisplayName each use the expander's current output.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using BSPEngine;

public class TerminalConnectionFactory : IEndpointContent {
	private readonly Func<ISerialSession> _handlerFactory;

	public TerminalConnectionFactory(Func<ISerialSession> f) {
		_handlerFactory = f;
	}

	public ISerialSession CreateConnection() {
		return _handlerFactory();
	}

	public static IEndpointContent Create(VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings prototype, IVariableExpander hostResolver = null) {
		var serialSettings = prototype as VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;
		if (serialSettings != null) {
			// The COM port name is expanded once, when the factory is built, unlike the TCP host,
			// which is expanded on every use.
			var comPortName = hostResolver?.ExpandVariables(serialSettings.ComPortName) ?? serialSettings.ComPortName;
			return new TerminalConnectionFactory(() => new SerialConnection(comPortName, serialSettings.AdvancedSettings));
		}

		var tcpSettings = prototype as VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Tcp;
		if (tcpSettings != null) {
			return new TerminalConnectionFactory(() => new TcpTerminalConnection(tcpSettings, hostResolver));
		}
		return null;
	}
}

class TcpTerminalConnection : ISerialSession, IDisposable {
	private VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Tcp _settings;
	private readonly IVariableExpander _expander;
	/// <summary>
	/// Each session object creates its own TcpClient when it is constructed, and both Close and
	/// Dispose close that client.
	/// </summary>
	private TcpClient _Socket = new TcpClient();

	public TcpTerminalConnection(VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Tcp settings, IVariableExpander expander) {
		_settings = settings;
		_expander = expander;
	}

	private string _HostName => _expander?.ExpandVariables(_settings.Host) ?? _settings.Host;

	public string StatusMessage => string.Concat("Connecting to ", _HostName, ":", _settings.Port.ToString(), "...");

	public void Open() {
		_Socket.Connect(_HostName, _settings.Port);
	}
	
	public void Close() {
		_Socket.Close();
	}
	
	public Stream GetStream() {
		return _Socket.GetStream();
	}

	public string GetDisplayName(bool primaryPoint) {
		return string.Concat(_HostName, ":", _settings.Port.ToString());
	}

	public void Dispose() {
		_Socket.Close();
	}
}
