using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VisualTTY
{
	/// <summary>
	/// Starts the local X server for an X11 channel that a remote program opened while none was
	/// running, and connects to it (display :0, localhost:6000): the connection attempt that found
	/// no server is finished if it still succeeds, else new attempts follow until the server
	/// accepts or the time is up. The server program is the one of InitialXServer (Custom:
	/// InitialCustomXServer). Success ends with SuccessfulSocket set and SignalCompletion raised,
	/// failure with ErrorText set.
	/// </summary>
	public abstract class XServerLaunchController : INotifyPropertyChanged
	{
		public const int X11Port = 6000;
		const int ConnectTimeout = 30000, RetryPeriod = 500;

		readonly TcpClient _Client;
		readonly IAsyncResult _InitialConnectResult;
		string _ErrorText;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised once the X server accepted a connection (SuccessfulSocket).
		/// </summary>
		public event Action SignalCompletion;

		/// <summary>
		/// client and initialConnectResult are the connection attempt that found no server (null
		/// when it failed already).
		/// </summary>
		protected XServerLaunchController(TcpClient client, IAsyncResult initialConnectResult)
		{
			_Client = client;
			_InitialConnectResult = initialConnectResult;
		}

		protected abstract string InitialCustomXServer { get; }

		protected abstract XServerType InitialXServer { get; }

		public TcpClient SuccessfulSocket { get; private set; }

		/// <summary>
		/// Why the X server could not be reached; null while it may still be.
		/// </summary>
		public string ErrorText
		{
			get => _ErrorText;
			private set
			{
				_ErrorText = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorText)));
			}
		}

		/// <summary>
		/// Starts the server and connects to it in the background.
		/// </summary>
		public void Start()
		{
			new Thread(Run) { IsBackground = true, Name = "X server launch" }.Start();
		}

		void Run()
		{
			try
			{
				string program = InitialXServer == XServerType.Custom ? InitialCustomXServer : null;
				if (string.IsNullOrEmpty(program))
					throw new Exception("No X server program is set");
				if (!File.Exists(program))
					throw new Exception(program + " does not exist");
				Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(program) });

				var socket = Connect() ?? throw new Exception("The X server did not accept connections on localhost:" + X11Port);
				SuccessfulSocket = socket;
				SignalCompletion?.Invoke();
			}
			catch (Exception ex)
			{
				ErrorText = ex.Message;
			}
		}

		TcpClient Connect()
		{
			if (_InitialConnectResult != null && _InitialConnectResult.AsyncWaitHandle.WaitOne(RetryPeriod))
			{
				try
				{
					_Client.EndConnect(_InitialConnectResult);
					return _Client;
				}
				catch (SocketException)
				{
				}
			}

			var watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < ConnectTimeout)
			{
				var client = new TcpClient();
				try
				{
					client.Connect("localhost", X11Port);
					return client;
				}
				catch (SocketException)
				{
					client.Close();
				}
				Thread.Sleep(RetryPeriod);
			}
			return null;
		}
	}
}
