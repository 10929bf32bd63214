using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using BSPEngine;

namespace VisualTTY.DeviceTerminal
{
	/// <summary>
	/// The device terminal of a raw terminal window: connects to the serial port or TCP address of
	/// its settings, shows what the device sends in a terminal control (as text or as hex bytes)
	/// and sends what is typed there, with the line ending and echo that the settings give. A
	/// connection that breaks is made again when the settings ask for it.
	/// </summary>
	public class DeviceTerminalController : ObservableBase
	{
		public class ExceptionEventArgs : EventArgs
		{
			public Exception Exception { get; set; }
			public bool Handled { get; set; }
		}

		/// <summary>
		/// Raised (on the thread that failed) when connecting or sending fails.
		/// </summary>
		public event EventHandler<ExceptionEventArgs> Exception;

		/// <summary>
		/// Raised after the input line was sent, to put the focus back on it.
		/// </summary>
		public event EventHandler FocusInputField;

		const int AutomaticReconnectDelay = 1000;

		readonly object _Lock = new object();
		IVariableExpander _Expander;
		DeviceTerminalSettings _Settings;
		ISerialSession _Session;
		Stream _Stream;
		int _Generation;
		int _HexBytesOnLine;
		ConnectionStateEnum _ConnectionState = ConnectionStateEnum.Disconnected;
		string _HexInput;

		public DeviceTerminalController()
		{
			TerminalControl = new TerminalEmulator();
			TerminalControl.DataSent += OnDataTyped;
		}

		public TerminalEmulator TerminalControl { get; }

		public DeviceTerminalSettings Settings => _Settings;

		public ConnectionStateEnum ConnectionState
		{
			get => _ConnectionState;
			private set
			{
				_ConnectionState = value;
				OnPropertyChanged(nameof(ConnectionState));
				ApplyColors();
			}
		}

		public string ConnectionName => _Settings?.Connection?.ToString();

		public string COMPortName => (_Settings?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.ComPortName;

		public DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings COMPortSettings => (_Settings?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.AdvancedSettings;

		/// <summary>
		/// The speed of the serial port; a new speed reconnects at once.
		/// </summary>
		public int BaudRate
		{
			get => COMPortSettings?.BaudRate ?? 0;
			set
			{
				var settings = COMPortSettings;
				if (settings == null || settings.BaudRate == value || value <= 0)
					return;
				settings.BaudRate = value;
				OnPropertyChanged(nameof(BaudRate));
				Reconnect(true, 0);
			}
		}

		/// <summary>
		/// The open serial port, for driving its control lines; null when not connected to one.
		/// </summary>
		public global::DeviceTerminal SerialPortStream => _Stream as global::DeviceTerminal;

		public bool ShowVerticalScrollbar
		{
			get => TerminalControl.ShowScrollbars;
			set => TerminalControl.ShowScrollbars = value;
		}

		/// <summary>
		/// The format of the time shown beside each line; null keeps the control's own.
		/// </summary>
		public string TimingLabelFormat
		{
			get => TerminalControl.TimestampFormat;
			set
			{
				if (!string.IsNullOrEmpty(value))
					TerminalControl.TimestampFormat = value;
			}
		}

		/// <summary>
		/// The text of the input line below the terminal (hex bytes or text, as the hex settings
		/// say).
		/// </summary>
		public string HexInput
		{
			get => _HexInput;
			set
			{
				_HexInput = value;
				OnPropertyChanged(nameof(HexInput));
			}
		}

		bool SendsHex => _Settings?.HexSettings?.SendAsHex == true && _Settings.DisplayMode == DeviceTerminalSettings.CharacterDisplayMode.HEX;

		public void AttachVariableExpander(IVariableExpander expander)
		{
			_Expander = expander;
		}

		/// <summary>
		/// Takes the settings (connection, colours, line ending) and connects with them.
		/// </summary>
		public void ApplySettings(DeviceTerminalSettings settings)
		{
			_Settings = settings;
			TerminalControl.NewLineText = LineEndingText(settings.LineEnding);
			if (!string.IsNullOrEmpty(settings.BackspaceSequence))
				TerminalControl.BackspaceText = settings.BackspaceSequence;
			ApplyColors();

			OnPropertyChanged(nameof(Settings));
			OnPropertyChanged(nameof(ConnectionName));
			OnPropertyChanged(nameof(COMPortName));
			OnPropertyChanged(nameof(COMPortSettings));
			OnPropertyChanged(nameof(BaudRate));
			Reconnect(true, 0);
		}

		/// <summary>
		/// Switches the terminal to another serial port (keeping the port settings) and connects
		/// to it; null changes nothing.
		/// </summary>
		public void ChangeCOMPort(string portName)
		{
			if (portName == null || _Settings == null)
				return;

			var serial = _Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
			if (serial == null)
				_Settings.Connection = serial = new DeviceTerminalSettings.ConnectionSettings.Serial();
			serial.ComPortName = portName;

			OnPropertyChanged(nameof(COMPortName));
			OnPropertyChanged(nameof(ConnectionName));
			OnPropertyChanged(nameof(COMPortSettings));
			Reconnect(true, 0);
		}

		/// <summary>
		/// Closes the connection and opens it again after the delay. A reconnect that the user did
		/// not ask for happens only when the settings reconnect automatically.
		/// </summary>
		public void Reconnect(bool requestedByUser, int delay)
		{
			if (!requestedByUser && _Settings?.ReconnectAutomatically != true)
				return;

			int generation;
			lock (_Lock)
			{
				CloseSession();
				generation = ++_Generation;
			}

			if (_Settings?.Connection == null || !_Settings.Connection.IsValid())
			{
				ConnectionState = ConnectionStateEnum.Disconnected;
				return;
			}

			if (_Settings.ClearContentsWhenReconnecting)
				ResetContents();

			new Thread(() => ConnectAndRead(generation, delay)) { IsBackground = true, Name = "Device terminal" }.Start();
		}

		void ConnectAndRead(int generation, int delay)
		{
			if (delay > 0)
				Thread.Sleep(delay);

			ISerialSession session;
			lock (_Lock)
			{
				if (generation != _Generation)
					return;
				session = _Session = TerminalConnectionFactory.Create(_Settings.Connection, _Expander)?.CreateConnection();
			}

			if (session == null)
				return;

			Stream stream;
			try
			{
				SetState(ConnectionStateEnum.Connecting, generation);
				TerminalControl.AppendOutput(session.StatusMessage + "\r\n");
				session.Open();
				stream = session.GetStream();
				lock (_Lock)
				{
					if (generation != _Generation)
					{
						session.Dispose();
						return;
					}
					_Stream = stream;
				}
				_Settings.LastConnectionTime = DateTime.Now.ToFileTime();
				SetState(ConnectionStateEnum.Connected, generation);
			}
			catch (Exception ex)
			{
				if (!SetState(ConnectionStateEnum.Failed, generation))
					return;
				CloseSession(generation);
				TerminalControl.AppendOutput(ex.Message + "\r\n");
				ReportException(ex);
				Reconnect(false, AutomaticReconnectDelay);
				return;
			}

			var decoder = Encoding.UTF8.GetDecoder();
			var buffer = new byte[4096];
			try
			{
				int done;
				while ((done = stream.Read(buffer, 0, buffer.Length)) > 0)
					TerminalControl.AppendOutput(FormatReceived(decoder, buffer, done));
			}
			catch
			{
				// The connection was closed or the device went away.
			}

			if (SetState(ConnectionStateEnum.Disconnected, generation))
			{
				CloseSession(generation);
				TerminalControl.AppendOutput("\r\nConnection to " + session.GetDisplayName(false) + " closed.\r\n");
				Reconnect(false, AutomaticReconnectDelay);
			}
		}

		string FormatReceived(Decoder decoder, byte[] data, int count)
		{
			if (_Settings.DisplayMode == DeviceTerminalSettings.CharacterDisplayMode.HEX)
			{
				int perLine = _Settings.HexSettings?.MaximumBytesPerLine ?? 16;
				var sb = new StringBuilder();
				for (int i = 0; i < count; i++)
				{
					if (perLine > 0 && _HexBytesOnLine >= perLine)
					{
						sb.Append("\r\n");
						_HexBytesOnLine = 0;
					}
					sb.Append(data[i].ToString("X2")).Append(' ');
					_HexBytesOnLine++;
				}
				return sb.ToString();
			}

			var chars = new char[decoder.GetCharCount(data, 0, count)];
			decoder.GetChars(data, 0, count, chars, 0);
			var text = new string(chars);
			if (_Settings.TreatLFAsCRLF)
				text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
			return text;
		}

		bool SetState(ConnectionStateEnum state, int generation)
		{
			lock (_Lock)
			{
				if (generation != _Generation)
					return false;
			}
			InvokeOnTerminalThread(() => ConnectionState = state);
			return true;
		}

		void InvokeOnTerminalThread(Action action)
		{
			if (TerminalControl.IsHandleCreated && TerminalControl.InvokeRequired)
				TerminalControl.BeginInvoke(action);
			else
				action();
		}

		void CloseSession(int generation)
		{
			lock (_Lock)
			{
				if (generation == _Generation)
					CloseSession();
			}
		}

		void CloseSession()
		{
			var session = _Session;
			_Session = null;
			_Stream = null;
			try
			{
				session?.Dispose();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Closes the connection; with a port name given, only when the terminal is connected to
		/// that port (so that a program can take the port over). False when nothing was closed.
		/// The state change is reported through the dispatcher when one is given.
		/// </summary>
		public bool Disconnect(string comPortFilter, Dispatcher dispatcher)
		{
			if (comPortFilter != null && !string.Equals(comPortFilter, COMPortName, StringComparison.OrdinalIgnoreCase))
				return false;

			bool wasOpen;
			lock (_Lock)
			{
				wasOpen = _Session != null;
				CloseSession();
				_Generation++;
			}

			if (dispatcher != null && !dispatcher.CheckAccess())
				dispatcher.BeginInvoke(new Action(() => ConnectionState = ConnectionStateEnum.Disconnected));
			else
				ConnectionState = ConnectionStateEnum.Disconnected;
			return wasOpen;
		}

		/// <summary>
		/// Disconnect with the state change reported on the calling thread.
		/// </summary>
		public bool Disconnect(string comPortFilter) => Disconnect(comPortFilter, null);

		void OnDataTyped(object sender, byte[] data, ChannelDataArgs args)
		{
			Send(data);
			if (_Settings?.EchoTypedCharacters == true)
				TerminalControl.AppendOutput(Encoding.UTF8.GetString(data).Replace("\r", "\r\n"));
		}

		void Send(byte[] data)
		{
			var stream = _Stream;
			if (stream == null)
				return;

			try
			{
				stream.Write(data, 0, data.Length);
			}
			catch (Exception ex)
			{
				ReportException(ex);
			}
		}

		void ReportException(Exception ex)
		{
			var args = new ExceptionEventArgs { Exception = ex };
			InvokeOnTerminalThread(() => Exception?.Invoke(this, args));
		}

		public void ResetContents()
		{
			_HexBytesOnLine = 0;
			InvokeOnTerminalThread(() =>
			{
				TerminalControl.Emulator.ClearBuffer();
				TerminalControl.Emulator.Reset();
			});
		}

		/// <summary>
		/// While the input line takes hex bytes, only hex digits and spaces can be typed in it.
		/// </summary>
		public bool ShouldIgnoreHexCharacter(char c) => SendsHex && !Uri.IsHexDigit(c) && !char.IsWhiteSpace(c);

		/// <summary>
		/// Sends the input line (hex bytes, or text followed by the line ending) and empties it.
		/// </summary>
		public void SendHexInput()
		{
			var text = _HexInput ?? "";
			try
			{
				byte[] data = SendsHex ? ParseHexString(text) : Encoding.UTF8.GetBytes(text + LineEndingText(_Settings?.LineEnding ?? DeviceTerminalSettings.LineEndingType.LF));
				Send(data);
				if (_Settings?.EchoTypedCharacters == true && !SendsHex)
					TerminalControl.AppendOutput(text + "\r\n");
				HexInput = "";
			}
			catch (Exception ex)
			{
				ReportException(ex);
			}

			FocusInputField?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Reads bytes written as hex digits: "01 A2 ff" and "01A2FF" give the same three bytes.
		/// An odd number of digits or another character throws.
		/// </summary>
		public static byte[] ParseHexString(string text)
		{
			var digits = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
			if (digits.Length % 2 != 0)
				throw new Exception("Odd number of hex digits: " + text);

			var result = new byte[digits.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				if (!Uri.IsHexDigit(digits[i * 2]) || !Uri.IsHexDigit(digits[i * 2 + 1]))
					throw new Exception("Invalid hex byte: " + digits.Substring(i * 2, 2));
				result[i] = Convert.ToByte(digits.Substring(i * 2, 2), 16);
			}
			return result;
		}

		/// <summary>
		/// Sends the contents of a file that the user picks.
		/// </summary>
		public void SendInputFromFile()
		{
			using (var dlg = new System.Windows.Forms.OpenFileDialog { Title = "Send File to Device", Filter = "All files|*.*" })
			{
				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;
				try
				{
					Send(File.ReadAllBytes(dlg.FileName));
				}
				catch (Exception ex)
				{
					ReportException(ex);
				}
			}
		}

		/// <summary>
		/// Saves what the terminal shows to a text file that the user picks.
		/// </summary>
		public void SaveOutput()
		{
			using (var dlg = new System.Windows.Forms.SaveFileDialog { Title = "Save Terminal Output", Filter = "Text files|*.txt" })
			{
				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;
				try
				{
					File.WriteAllText(dlg.FileName, TerminalControl.Text);
				}
				catch (Exception ex)
				{
					ReportException(ex);
				}
			}
		}

		public void CopyAll()
		{
			var text = TerminalControl.Text;
			if (!string.IsNullOrEmpty(text))
				System.Windows.Forms.Clipboard.SetText(text);
		}

		public void Paste()
		{
			TerminalControl.PasteClipboard();
		}

		public void ApplyFont(Font font)
		{
			TerminalControl.Font = font;
		}

		void ApplyColors()
		{
			if (_Settings == null)
				return;
			var colors = _Settings.Colors;
			InvokeOnTerminalThread(() =>
			{
				TerminalControl.BackColor = _ConnectionState == ConnectionStateEnum.Connected ? (Color)colors.Background : (Color)colors.Disconnected;
				TerminalControl.TextColor = colors.Text;
			});
		}

		static string LineEndingText(DeviceTerminalSettings.LineEndingType ending)
		{
			switch (ending)
			{
				case DeviceTerminalSettings.LineEndingType.CR:
					return "\r";
				case DeviceTerminalSettings.LineEndingType.CRLF:
					return "\r\n";
				default:
					return "\n";
			}
		}
	}
}
