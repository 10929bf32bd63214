/*
 * Holds the XML-serializable settings of one device terminal: the serial or TCP connection,
 * display and line-ending options, colours and hex-view options. Three boolean options raise
 * PropertyChanged on every set, even when the value is unchanged; the other members are plain
 * fields or auto-properties. Nested types hold connection details, ARGB colours as plain ints, and
 * hex-view settings. Clone copies the object with its own HexSettings.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Xml.Serialization;

namespace VisualTTY.DeviceTerminal
{
	public class DeviceTerminalSettings : INotifyPropertyChanged
	{
		/// <summary>
		/// Holds a Serial or Tcp instance, written with its XmlType name through the XmlInclude
		/// attributes.
		/// </summary>
		public ConnectionSettings Connection;
		/// <summary>
		/// Windows file time set by RawConnectionSettings.UpdateLastUsedTime.
		/// </summary>
		public long LastConnectionTime;		

		private bool _EchoTypedCharacters;
		private bool _ClearContentsWhenReconnecting;
		private bool _ReconnectAutomatically;
		public string BackspaceSequence;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool EchoTypedCharacters
		{
			get
			{
				return _EchoTypedCharacters;
			}
			set
			{
				this._EchoTypedCharacters = value;
				OnPropertyChanged("EchoTypedCharacters");
			}
		}

		public bool ClearContentsWhenReconnecting
		{
			get
			{
				return _ClearContentsWhenReconnecting;
			}
			set
			{
				this._ClearContentsWhenReconnecting = value;
				OnPropertyChanged("ClearContentsWhenReconnecting");
			}
		}

		private void OnPropertyChanged(string name)
		{
			// No event is raised when there are no subscribers.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public bool ReconnectAutomatically
		{
			get
			{
				return _ReconnectAutomatically;
			}
			set
			{
				this._ReconnectAutomatically = value;
				OnPropertyChanged("ReconnectAutomatically");
			}
		}

		public enum CharacterDisplayMode
		{
			ASCII,
			HEX,
		}
		public CharacterDisplayMode DisplayMode { get; set; }

		[XmlInclude(typeof(Serial)), XmlInclude(typeof(Tcp))]	//Needed to correctly deserialize objects
		public abstract class ConnectionSettings
		{
			/// <summary>
			/// Not serialized; built from other properties of the concrete connection.
			/// </summary>
			[XmlIgnore]
			public abstract string FileNameBase { get; }

			public abstract bool IsValid();

#pragma warning disable 1591
			[XmlType("com.dravidor.terminal.connection.serial")]
			public class Serial : ConnectionSettings
			{
				public string ComPortName { get; set; }
				[XmlIgnore]
				public override string FileNameBase => DeviceDescription + "_" + ComPortName;
				public string DeviceDescription { get; set; }

				public override string ToString()
				{
					// The same pair is shown as "Board (COM3)", or just "COM3" without a
					// description.
					if (!string.IsNullOrEmpty(DeviceDescription))
						return string.Format("{0} ({1})", DeviceDescription, ComPortName);
					else
						return ComPortName;
				}

				public override bool IsValid() => !string.IsNullOrEmpty(ComPortName);

				/// <summary>
				/// MemberwiseClone would share AdvancedSettings, so it is cloned separately;
				/// changing the copy's baud rate leaves the original intact.
				/// </summary>
				public Serial Clone()
				{
					Serial rs = (Serial)MemberwiseClone();
					rs.AdvancedSettings = AdvancedSettings?.Clone();
					return rs;
				}

				public AdvancedSerialPortSettings AdvancedSettings { get; set; } = new AdvancedSerialPortSettings();
				public class AdvancedSerialPortSettings
				{
					public int BaudRate { get; set; } = 115200;
					public int DataBits { get; set; } = 8;
					public StopBits StopBits { get; set; } = StopBits.One;
					/// <summary>
					/// Parity and FlowControl default to their zero values, Parity.None and
					/// Handshake.None.
					/// </summary>
					public Parity Parity { get; set; }
					public Handshake FlowControl { get; set; }

					public AdvancedSerialPortSettings Clone() => (AdvancedSerialPortSettings)MemberwiseClone();

					/// <summary>
					/// Null gives false; otherwise all five fields are compared.
					/// </summary>
					public bool EqualsTo(AdvancedSerialPortSettings other) => other != null && BaudRate == other.BaudRate && DataBits == other.DataBits && StopBits == other.StopBits && Parity == other.Parity && FlowControl == other.FlowControl;

					/// <summary>
					/// target must be non-null; the same five fields compared by EqualsTo are
					/// copied.
					/// </summary>
					public void CopyTo(AdvancedSerialPortSettings target)
					{
						target.BaudRate = BaudRate;
						target.DataBits = DataBits;
						target.StopBits = StopBits;
						target.Parity = Parity;
						target.FlowControl = FlowControl;
					}
				};
			}

			[XmlType("com.dravidor.terminal.connection.tcp")]
			public class Tcp : ConnectionSettings
			{
				public string Host { get; set; }
				public int Port { get; set; }
				[XmlIgnore]
				public override string FileNameBase => Host + "_" + Port.ToString();

				public override string ToString() => Host + ":" + Port.ToString();

				/// <summary>
				/// Any positive port passes.
				/// </summary>
				public override bool IsValid() => !string.IsNullOrEmpty(Host) && (Port > 0);
			}
#pragma warning restore 1591
		}

		[XmlInclude(typeof(Color))]
		public struct ColorWrapper
		{
			/// <summary>
			/// Stores the colour as four ints; the implicit conversions let Color values be
			/// assigned directly, as in the _Colors initializer. Color.FromArgb throws
			/// ArgumentException when a component is outside 0 to 255.
			/// </summary>
			public int Alpha, Red, Green, Blue;
			public static implicit operator Color(ColorWrapper wrapper) => Color.FromArgb(wrapper.Alpha, wrapper.Red, wrapper.Green, wrapper.Blue);
			public static implicit operator ColorWrapper(Color color) => new ColorWrapper() { Alpha = color.A, Red = color.R, Green = color.G, Blue = color.B };
		}


		public struct TerminalColors
		{
			public ColorWrapper Background { get; set; }
			public ColorWrapper Disconnected { get; set; }
			public ColorWrapper Text { get; set; }
			public ColorWrapper Echo { get; set; }
			public ColorWrapper Inactive { get; set; }

			/// <summary>
			/// The colour over selected text; alpha 0 (settings saved without it) stands for
			/// DefaultSelectionHighlightColor.
			/// </summary>
			public ColorWrapper SelectionHighlight { get; set; }
		}

		/// <summary>
		/// A half-transparent blue, so the selected text stays readable on any background.
		/// </summary>
		public static readonly ColorWrapper DefaultSelectionHighlightColor = Color.FromArgb(96, 51, 153, 255);

		/// <summary>
		/// SelectionHighlight is not set here, so its alpha starts at 0.
		/// </summary>
		TerminalColors _Colors = new TerminalColors()
		{
			Background = Color.Black,
			Text = Color.LightGray,
			Disconnected = Color.DarkGray,
			Echo = Color.LightGreen,
			Inactive = Color.DarkGray,
		};

		public TerminalColors Colors
		{
			get => _Colors;
			set
			{
				// An incoming Inactive with alpha 0 keeps the current Inactive colour (DarkGray
				// unless changed); every other colour is taken as given.
				if (value.Inactive.Alpha == 0)
					value.Inactive = _Colors.Inactive;
				_Colors = value;
			}
		}

		public bool TreatLFAsCRLF { get; set; }
		public LineEndingType LineEnding { get; set; } = LineEndingType.LF;
		public enum LineEndingType
		{
			CR,
			LF,
			CRLF,
		}

		/// <summary>
		/// Defaults: 16 bytes per line, with text view, echo breaks, auto-send and hex sending
		/// switched on.
		/// </summary>
		public HexTerminalSettings HexSettings { get; set; } = new HexTerminalSettings()
		{
			MaximumBytesPerLine = 16,
			ShowTextView = true,
			BreaksAroundEcho = true,
			AutoSend = true,
			SendAsHex = true,
			TimeoutForAutoBreak = 0,
		};
		public class HexTerminalSettings
		{
			public int MaximumBytesPerLine { get; set; }
			public bool ShowTextView { get; set; }
			public bool BreaksAroundEcho { get; set; }
			public bool AutoSend { get; set; }
			public bool SendAsHex { get; set; }
			public int TimeoutForAutoBreak { get; set; }

			public HexTerminalSettings Clone() => (HexTerminalSettings)MemberwiseClone();
		}

		/// <summary>
		/// MemberwiseClone copies Colors by value but shares Connection and the PropertyChanged
		/// subscribers with the original; only HexSettings gets its own copy.
		/// </summary>
		public DeviceTerminalSettings Clone()
		{
			var clone = (DeviceTerminalSettings)MemberwiseClone();
			clone.HexSettings = clone.HexSettings?.Clone();
			return clone;
		}
	}
}
