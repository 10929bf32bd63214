using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Interfaces.Plugins;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// The memory of the program that a GDB session debugs, as the memory windows read and write it
/// (GdbCompletionHost.GetMemoryAccessor): reads run on a pool thread, through the session while the
/// program is stopped and through its live watch engine while it runs; the contents are invalid
/// after each stop, and addresses are named by the program's symbols. Adding a range to a watch
/// window or going to a region is the IDE's job: the accessor asks for it through its session's
/// requests (GdbCompletionHost.MemoryWatchRequested, GoToMemoryRegionRequested).
/// </summary>
internal class GdbMemoryAccessor : IBackgroundMemoryAccessorEx
{
	readonly GdbCompletionHost m_Host;
	readonly GdbSession2 m_Session;
	/// <summary>
	/// The memory windows' preferences by window number, kept while the IDE runs, so a new session
	/// shows each window as it was left.
	/// </summary>
	static readonly Dictionary<int, GalleRio.MemoryWindowPreferences> m_Preferences = new Dictionary<int, GalleRio.MemoryWindowPreferences>();

	public event EventHandler ContentsInvalidated;
	public event EventHandler ContentsReadableChanged;
	public event EventHandler SessionExiting;

	public GdbMemoryAccessor(GdbCompletionHost host)
	{
		m_Host = host;
		m_Session = host.Session;
		m_Session.StopReceived += (s, e) =>
		{
			ContentsReadableChanged?.Invoke(this, EventArgs.Empty);
			ContentsInvalidated?.Invoke(this, EventArgs.Empty);
		};
		m_Session.CommandSending += (s, state) => ContentsReadableChanged?.Invoke(this, EventArgs.Empty);
		m_Session.SessionEnded += s => SessionExiting?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The session's live watch engine reads the memory while the program runs.
	/// </summary>
	public bool SupportsLiveMode => true;

	public bool SupportsAnnotation => true;

	public int AddressSizeInBytes => m_Session.PrimitiveTypes?.PointerSize > 0 ? m_Session.PrimitiveTypes.PointerSize : 4;

	public bool IsContentsReadable(bool useLiveMode) => !m_Session.GdbExited && (useLiveMode || !m_Session.IsRunning);

	/// <summary>
	/// The address that the expression gives; in take-address mode, the address of what it names.
	/// </summary>
	public ulong EvaluateAddressExpression(string expr, bool takeAddressMode)
	{
		ulong address;
		if (!m_Session.TryEvaluateAddress(takeAddressMode ? "&(" + expr + ")" : expr, out address))
			throw new Exception("Cannot evaluate " + expr);
		return address;
	}

	public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
	{
		return new ReadOperation(this, address, byteCount, useLiveEngine);
	}

	public void WriteSync(ulong address, byte[] bytes, bool useLiveEngine)
	{
		if (!IsContentsReadable(useLiveEngine))
			throw new Exception("The memory can be written only while the program is stopped");
		if (!m_Session.WriteMemory(address, bytes, bytes.Length))
			throw new Exception(string.Format("Failed to write {0} bytes at 0x{1:x}", bytes.Length, address));
		ContentsInvalidated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Stops the program so that its memory can be read; the reason goes to GDB's log.
	/// </summary>
	public void RequestBreakIn(string message)
	{
		if (!string.IsNullOrEmpty(message))
			m_Session.LogError(message);
		m_Session.RequestBreakIn();
	}

	/// <summary>
	/// count values of the given width at start, as one array, in the Visual Watch window.
	/// </summary>
	public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		string expression = string.Format("*({0}(*)[{1}])0x{2:x}", GetCType(dataWidth, dataFormat), count, start);
		m_Host.OnMemoryWatchRequested(new GdbCompletionHost.MemoryWatchRequest(start, count, expression, GetScalarType(dataWidth, dataFormat), false));
	}

	/// <summary>
	/// The value of the given width at start in the Live Watch window.
	/// </summary>
	public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		string expression = string.Format("*({0}*)0x{1:x}", GetCType(dataWidth, dataFormat), start);
		m_Host.OnMemoryWatchRequested(new GdbCompletionHost.MemoryWatchRequest(start, 1, expression, GetScalarType(dataWidth, dataFormat), true));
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

	public void GoToLocation(GalleRio.AnnotatedMemoryRegion annotation)
	{
		m_Host.OnGoToMemoryRegionRequested(annotation);
	}

	public GalleRio.MemoryWindowPreferences GetPreferences(int number)
	{
		lock (m_Preferences)
		{
			GalleRio.MemoryWindowPreferences preferences;
			if (!m_Preferences.TryGetValue(number, out preferences))
				m_Preferences[number] = preferences = new GalleRio.MemoryWindowPreferences();
			return preferences;
		}
	}

	public void SetPreferences(int number, GalleRio.MemoryWindowPreferences value)
	{
		lock (m_Preferences)
			m_Preferences[number] = value;
	}

	/// <summary>
	/// The symbol that holds the address and the offset into it ("main+0x10"); null outside any.
	/// </summary>
	public string AnnotateAddress(ulong start)
	{
		ulong offset;
		string name = m_Session.FormatLocation(start, out offset);
		if (name == null)
			return null;
		return offset == 0 ? name : string.Format("{0}+0x{1:x}", name, offset);
	}

	/// <summary>
	/// One read: the range is read on a pool thread (GDB cannot answer on the thread that reports
	/// its events); a range that cannot be read comes back as skipped bytes.
	/// </summary>
	class ReadOperation : IMemoryReadOperation
	{
		readonly GdbMemoryAccessor m_Owner;
		readonly bool m_UseLiveEngine;
		int m_Cancelled;

		public ReadOperation(GdbMemoryAccessor owner, ulong address, int byteCount, bool useLiveEngine)
		{
			m_Owner = owner;
			m_UseLiveEngine = useLiveEngine;
			Address = address;
			RequestedLength = byteCount;
		}

		public event EventHandler Done;

		public byte[] Result { get; private set; }
		public ulong Address { get; }
		public int SkippedBytes { get; private set; }
		public int RequestedLength { get; }
		public object Tag { get; set; }
		public GalleRio.AnnotatedMemoryRegion[] RegionAnnotations => null;
		public EditableByteState[] ByteStates { get; private set; }

		public void Start()
		{
			ThreadPool.QueueUserWorkItem(_ => RunSynchronously());
		}

		public void Cancel()
		{
			Interlocked.Exchange(ref m_Cancelled, 1);
		}

		public void RunSynchronously()
		{
			byte[] data = null;
			try
			{
				if (!m_Owner.IsContentsReadable(m_UseLiveEngine))
					data = null;
				else if (m_UseLiveEngine)
					data = m_Owner.m_Host.GetLiveWatchEngine().ReadMemory(Address, RequestedLength).Value;
				else
				{
					uint bytesRead;
					data = m_Owner.m_Session.ReadMemory(Address, RequestedLength, out bytesRead);
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to read memory");
			}

			if (data == null)
			{
				SkippedBytes = RequestedLength;
			}
			else
			{
				Result = data;
				ByteStates = new EditableByteState[data.Length];
				for (int i = 0; i < data.Length; i++)
					ByteStates[i] = EditableByteState.Normal;
			}

			if (m_Cancelled == 0)
				Done?.Invoke(this, EventArgs.Empty);
		}
	}
}
