using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDB.Interfaces.Plugins;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// The memory of a GDB debug session as the memory windows see it (GdbCompletionHost's memory
/// accessor): reads and writes through the session while the target is stopped, and through the
/// session's live watch engine while it runs; a read of bytes the target does not give is
/// reported as skipped. Addresses are evaluated by GDB; a watch or a location that the window asks
/// for goes to the IDE's Visual Watch and Live Watch windows and editor.
/// </summary>
internal class GdbMemoryAccessor : IBackgroundMemoryAccessorEx
{
	/// <summary>
	/// The memory windows' preferences by window number, kept while the IDE runs, so a new session
	/// shows each window as it was left.
	/// </summary>
	static readonly Dictionary<int, GalleRio.MemoryWindowPreferences> _Preferences = new Dictionary<int, GalleRio.MemoryWindowPreferences>();

	readonly GdbCompletionHost _Host;
	readonly GdbSession2 _Session;

	public GdbMemoryAccessor(GdbCompletionHost host)
	{
		_Host = host;
		_Session = host.Session;
		_Session.StopReceived += OnStopReceived;
		((ResponseSession)_Session).CommandSending += OnCommandSending;
		_Session.SessionEnded += OnSessionEnded;
	}

	public event EventHandler ContentsInvalidated;
	public event EventHandler ContentsReadableChanged;
	public event EventHandler SessionExiting;

	void OnStopReceived(ResponseSession session, ItemEventArgs args)
	{
		ContentsReadableChanged?.Invoke(this, EventArgs.Empty);
		ContentsInvalidated?.Invoke(this, EventArgs.Empty);
	}

	void OnCommandSending(ResponseSession session, ExecutionState2 state)
	{
		ContentsReadableChanged?.Invoke(this, EventArgs.Empty);
	}

	void OnSessionEnded(ResponseSession session)
	{
		_Session.StopReceived -= OnStopReceived;
		((ResponseSession)_Session).CommandSending -= OnCommandSending;
		_Session.SessionEnded -= OnSessionEnded;
		SessionExiting?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The live engine reads the memory while the program runs; without it the target must be
	/// stopped.
	/// </summary>
	public bool IsContentsReadable(bool useLiveMode) => useLiveMode || !_Session.IsRunning;

	public bool SupportsLiveMode => true;

	public bool SupportsAnnotation => true;

	public int AddressSizeInBytes => _Session.PrimitiveTypes?.PointerSize > 0 ? _Session.PrimitiveTypes.PointerSize : 4;

	/// <summary>
	/// With takeAddressMode the expression names an object whose address is shown (&amp;expr);
	/// otherwise its value is the address.
	/// </summary>
	public ulong EvaluateAddressExpression(string expr, bool takeAddressMode)
	{
		string expression = takeAddressMode ? "&(" + expr + ")" : expr;
		if (!_Session.TryEvaluateAddress(expression, out ulong address))
			throw new Exception("Cannot evaluate '" + expr + "' to an address");
		return address;
	}

	public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
	{
		return new ReadOperation(this, address, byteCount, useLiveEngine);
	}

	public void WriteSync(ulong address, byte[] bytes, bool useLiveEngine)
	{
		if (!_Session.WriteMemory(address, bytes, bytes.Length))
			throw new Exception(string.Format("Failed to write {0} bytes at 0x{1:x}", bytes.Length, address));
		ContentsInvalidated?.Invoke(this, EventArgs.Empty);
	}

	public void RequestBreakIn(string message)
	{
		Diagnostics2.Log.Info(message);
		_Session.RequestBreakIn();
	}

	/// <summary>
	/// The symbol that holds the address, as GDB's "info symbol" names it ("name + offset in
	/// section"); null where GDB knows none.
	/// </summary>
	public string AnnotateAddress(ulong start)
	{
		var result = _Session.ExecuteCommandFormat("info symbol 0x{0:x}", start);
		string line = result?.ConsoleOutput?.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
		if (line == null || line.StartsWith("No symbol matches"))
			return null;
		return line;
	}

	public GalleRio.MemoryWindowPreferences GetPreferences(int number)
	{
		lock (_Preferences)
			return _Preferences.TryGetValue(number, out var preferences) ? preferences : null;
	}

	public void SetPreferences(int number, GalleRio.MemoryWindowPreferences value)
	{
		lock (_Preferences)
			_Preferences[number] = value;
	}

	/// <summary>
	/// count values of the given width at start, as one array, in the Visual Watch window.
	/// </summary>
	public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		string expression = string.Format("*({0}(*)[{1}])0x{2:x}", GetCType(dataWidth, dataFormat), count, start);
		AppHost.Instance?.ActivateWatchVariable(expression, count, GetScalarType(dataWidth, dataFormat));
	}

	/// <summary>
	/// The value of the given width at start in the Live Watch window.
	/// </summary>
	public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		string expression = string.Format("*({0}*)0x{1:x}", GetCType(dataWidth, dataFormat), start);
		AppHost.Instance?.AddLiveWatch(string.Format("0x{0:x}", start), expression, start, GetScalarType(dataWidth, dataFormat));
	}

	/// <summary>
	/// Opens the source line of an annotated region (its Line is zero-based); a region without a
	/// file has no location.
	/// </summary>
	public void GoToLocation(GalleRio.AnnotatedMemoryRegion annotation)
	{
		if (!string.IsNullOrEmpty(annotation?.File))
			AppHost.Instance?.OpenDocument(annotation.File, annotation.Line + 1, -1, OpenDocumentFlags.None);
	}

	static string GetCType(MemoryWindowDataWidth width, MemoryWindowDataFormat format)
	{
		bool signed = format == MemoryWindowDataFormat.Signed;
		switch (width)
		{
			case MemoryWindowDataWidth.TwoBytes:
				return signed ? "short" : "unsigned short";
			case MemoryWindowDataWidth.FourBytes:
				return signed ? "int" : "unsigned int";
			case MemoryWindowDataWidth.EightBytes:
				return signed ? "long long" : "unsigned long long";
			case MemoryWindowDataWidth.Float:
				return "float";
			case MemoryWindowDataWidth.Double:
				return "double";
			default:
				return signed ? "signed char" : "unsigned char";
		}
	}

	static ScalarVariableType GetScalarType(MemoryWindowDataWidth width, MemoryWindowDataFormat format)
	{
		bool signed = format == MemoryWindowDataFormat.Signed;
		switch (width)
		{
			case MemoryWindowDataWidth.TwoBytes:
				return signed ? ScalarVariableType.SignedInteger16 : ScalarVariableType.UnsignedInteger16;
			case MemoryWindowDataWidth.FourBytes:
				return signed ? ScalarVariableType.SignedInteger32 : ScalarVariableType.UnsignedInteger32;
			case MemoryWindowDataWidth.EightBytes:
				return signed ? ScalarVariableType.SignedInteger64 : ScalarVariableType.UnsignedInteger64;
			case MemoryWindowDataWidth.Float:
				return ScalarVariableType.Float32;
			case MemoryWindowDataWidth.Double:
				return ScalarVariableType.Float64;
			default:
				return signed ? ScalarVariableType.SignedInteger8 : ScalarVariableType.UnsignedInteger8;
		}
	}

	/// <summary>
	/// One read of the window. Start reads on a worker thread (GDB cannot answer on the thread
	/// that reports its events); Cancel drops the result of a read not yet done.
	/// </summary>
	class ReadOperation : IMemoryReadOperation
	{
		readonly GdbMemoryAccessor _Owner;
		readonly bool _UseLiveEngine;
		volatile bool _Canceled;

		public ReadOperation(GdbMemoryAccessor owner, ulong address, int byteCount, bool useLiveEngine)
		{
			_Owner = owner;
			Address = address;
			RequestedLength = byteCount;
			_UseLiveEngine = useLiveEngine;
		}

		public event EventHandler Done;

		public byte[] Result { get; private set; }
		public ulong Address { get; }
		public int SkippedBytes { get; private set; }
		public int RequestedLength { get; }
		public object Tag { get; set; }
		/// <summary>
		/// GDB names the symbol at an address (AnnotateAddress) but not the regions of a block, so a
		/// read gives none.
		/// </summary>
		public GalleRio.AnnotatedMemoryRegion[] RegionAnnotations => null;
		public EditableByteState[] ByteStates { get; private set; }

		public void Start()
		{
			ThreadPool.QueueUserWorkItem(_ => RunSynchronously());
		}

		public void Cancel()
		{
			_Canceled = true;
		}

		public void RunSynchronously()
		{
			byte[] data = null;
			try
			{
				if (_UseLiveEngine)
					data = _Owner._Host.GetLiveWatchEngine().ReadMemory(Address, RequestedLength).Value;
				else if (!_Owner._Session.IsRunning)
					data = _Owner._Session.ReadMemory(Address, RequestedLength, out uint _);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to read the memory at 0x" + Address.ToString("x"));
				data = null;
			}

			if (data == null)
				SkippedBytes = RequestedLength;
			else
			{
				Result = data;
				ByteStates = Enumerable.Repeat(EditableByteState.Normal, data.Length).ToArray();
			}

			if (!_Canceled)
				Done?.Invoke(this, EventArgs.Empty);
		}
	}
}
