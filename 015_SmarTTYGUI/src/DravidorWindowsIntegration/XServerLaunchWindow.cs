using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ManagedLibSSH2.Settings;

namespace DravidorWindowsIntegration
{
	/// <summary>
	/// Reaches the local X server for X11 channels that a remote program opens.
	/// </summary>
	public static class XServerLaunchWindow
	{
		public const int X11Port = 6000;

		/// <summary>
		/// Connects to the X server on display :0 of this computer. When none listens and the
		/// settings name an X server program, it is started (after asking, on the window's thread)
		/// and the connection is tried again for up to 10 seconds. Null when there is no X server.
		/// </summary>
		public static TcpClient CreateX11ConnectionFromArbitraryThread(Dispatcher dispatcher, GlobalSettings settings, Window owner)
		{
			var client = TryConnect();
			if (client != null || string.IsNullOrEmpty(settings?.XServerPath))
				return client;
			bool start = dispatcher.Invoke(new Func<bool>(() => MessageBox.Show(owner, "A remote program wants to open a window, but no X server runs. Start " + settings.XServerPath + "?", "X server", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
			if (!start)
				return null;
			Process.Start(settings.XServerPath);
			for (int i = 0; i < 20 && client == null; i++)
			{
				Thread.Sleep(500);
				client = TryConnect();
			}
			return client;
		}

		static TcpClient TryConnect()
		{
			try
			{
				return new TcpClient("127.0.0.1", X11Port);
			}
			catch (SocketException)
			{
				return null;
			}
		}
	}
}
