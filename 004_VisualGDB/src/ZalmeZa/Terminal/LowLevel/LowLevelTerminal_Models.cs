/*
 * Defines the icons for serial and network terminal endpoints, and the connection states a
 * terminal reports: connecting, connected, failed or disconnected.
 */
using System.Net.Sockets;
using Dravidor;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;

namespace ZalmeZa.Terminal.LowLevel
{
	public enum LowLevelTerminalEndpointIcon
	{
		None,
		SerialPort,
		Network
	}


    public enum ConnectionStateEnum
    {
        Connecting,
        Connected,
        Failed,
        Disconnected,
    }
}
