/*
 * Stores serial-port settings, keyed by port name, in an XML file. GetModel reloads the file when
 * its write time has changed and returns a model wrapping that port's entry. The model stages
 * edits in a cloned MutableSettings copy. Leaving edit mode or committing a baud rate copies them
 * into the shared entry and calls OnModified, which saves at once by merging the entries into the
 * file's current contents.
 */
using ZalmeZa.Terminal.LowLevel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Serial = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;

public class SettingsStore
{
	readonly string _FilePath;
	/// <summary>
	/// Write time of the file at the last successful load or save. ReloadIfNecessary skips loading
	/// while the file still reports this time.
	/// </summary>
	DateTime _LastWriteTime;
	bool _IsModified;
	Dictionary<string, Serial> _Settings = new Dictionary<string, Serial>();
	public readonly ConnectionRegistry Connections = new ConnectionRegistry();

	public SettingsStore(string filePath)
	{
		_FilePath = filePath;
	}

	private void ReloadIfNecessary()
	{
		if (!File.Exists(_FilePath))
			return;
		var lastWriteTime = File.GetLastWriteTime(_FilePath);
		if (lastWriteTime == _LastWriteTime)
			return;
		try
		{
			// A failed or null load leaves the previous dictionary and timestamp untouched, so the
			// next call tries again.
			var settings = BSPEngine.XmlTools.LoadObject<LowLevelTerminalSettingsCollection>(_FilePath, new Type[0]);
			if (settings != null)
			{
				_Settings = settings.ToDictionary();
				_LastWriteTime = lastWriteTime;
			}
		}
		catch
		{
		}
	}

	private void SaveIfNecessary()
	{
		try
		{
			string dir = Path.GetDirectoryName(_FilePath);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			// Ports present in the file but absent from _Settings are kept. Only keys held here
			// overwrite entries on disk.
			Dictionary<string, Serial> result = null;
			if (File.Exists(_FilePath))
				result = BSPEngine.XmlTools.LoadObject<LowLevelTerminalSettingsCollection>(_FilePath, new Type[0])?.ToDictionary();
			if (result == null)
				result = new Dictionary<string, Serial>();

			foreach(var kv in _Settings)
				result[kv.Key] = kv.Value;

			LowLevelTerminalSettingsCollection coll = new LowLevelTerminalSettingsCollection() { SerialPorts = result.Values.ToArray() };

			BSPEngine.XmlTools.SaveObject(coll, _FilePath, new Type[0]);
			// Recording the new write time stops the next ReloadIfNecessary from loading the file
			// it just wrote.
			_LastWriteTime = File.GetLastWriteTime(_FilePath);
			_IsModified = false;
		}
		catch 
		{
		}
	}

	private void OnModified(Serial settings)
	{
		_IsModified = true;
		SaveIfNecessary();
	}

	public SerialPortModel GetModel(string portName)
	{
		if (portName == null)
			return null;
		ReloadIfNecessary();
		// An unknown port gets a fresh entry in _Settings. It reaches the file only when a later
		// change triggers a save.
		if (!_Settings.TryGetValue(portName, out var entry))
			_Settings[portName] = entry = new Serial() { ComPortName = portName };
		// Each call builds a new model, but models for the same port share one Serial entry, so a
		// change made through one model is visible through all of them.
		return new SerialPortModel(this, entry);
	}

	public class SerialPortModel : ObservableBase, ISerialTerminalSettingsModel, IConnectionSettingsModel, INotifyPropertyChanged
	{
		readonly SettingsStore _Cache;
		readonly Serial _Settings;
		string _UncommittedBaudRate;
		public event EventHandler SettingsChanged;

		Serial.AdvancedSerialPortSettings _MutableSettings;

		public SerialPortModel(SettingsStore cache, Serial settings)
		{
			_Cache = cache;
			_Settings = settings;
			_UncommittedBaudRate = settings.AdvancedSettings.BaudRate.ToString();
			// The baud-rate text and the editable clone both start from the stored settings.
			MutableSettings = _Settings.AdvancedSettings.Clone();
		}

		public string UncommittedBaudRate
		{
			get { return _UncommittedBaudRate; }
			set
			{
				if (_UncommittedBaudRate == value)
					return;
				_UncommittedBaudRate = value;
				OnPropertyChanged("UncommittedBaudRate");
			}
		}

		public Serial.AdvancedSerialPortSettings MutableSettings
		{
			get { return _MutableSettings; }
			private set
			{
				_MutableSettings = value;
				OnPropertyChanged("MutableSettings");
			}
		}

		bool _IsEditing;

		public bool IsEditing
		{
			get { return _IsEditing; }
			set
			{
				_IsEditing = value;
				OnPropertyChanged("IsEditing");
				// Entering edit mode discards earlier edits by recloning. Leaving it copies the
				// clone back only if it differs, then saves and raises SettingsChanged.
				if (value)
					MutableSettings = _Settings.AdvancedSettings.Clone();
				else if (!MutableSettings.EqualsTo(_Settings.AdvancedSettings))
				{
					MutableSettings.CopyTo(_Settings.AdvancedSettings);
					OnSettingsChanged();
				}
			}
		}

		private void OnSettingsChanged()
		{
			_Cache.OnModified(_Settings);
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		public int[] SuggestedBaudRates
		{
			get
			{
				// Entries that fail to parse or parse to zero are dropped.
				return
					"9600;19200;38400;57600;74880;115200".Split(';').Select(x => { if (int.TryParse(x, out int result)) return result; return 0; }).Where(x => x != 0).ToArray();
			}
		}

		public Serial.AdvancedSerialPortSettings AdvancedSettings
		{
			get { return _Settings.AdvancedSettings; }
		}

		public void CommitBaudRate()
		{
			// Non-numeric text is ignored. The clone is always updated, but a save happens only on
			// a real change: committing "115200" while 115200 is stored triggers no save.
			if (int.TryParse(_UncommittedBaudRate, out int value))
			{
				MutableSettings.BaudRate = value;
				if (_Settings.AdvancedSettings.BaudRate != value)
				{
					_Settings.AdvancedSettings.BaudRate = value;
					OnSettingsChanged();
				}
			}
		}
	}
}
