using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The memory of the program that a GDB session debugs, as the memory windows read and write it
/// (GdbCompletionHost.GetMemoryAccessor): reads run on a pool thread while the program is stopped,
/// the contents are invalid after each stop, and addresses are named by the program's symbols.
/// Adding a range to a watch window or going to a region is the IDE's job: the accessor asks for it
/// through its session's requests.
/// </summary>
internal class GdbMemoryAccessor : IBackgroundMemoryAccessorEx
{
	readonly GdbCompletionHost m_Host;
	readonly GdbSession2 m_Session;
	readonly Dictionary<int, GalleRio.MemoryWindowPreferences> m_Preferences = new Dictionary<int, GalleRio.MemoryWindowPreferences>();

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
		m_Session.SessionEnded += s => SessionExiting?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// GDB reads memory only while the program is stopped; there is no live (running) reader.
	/// </summary>
	public bool SupportsLiveMode => false;

	public bool SupportsAnnotation => true;

	public int AddressSizeInBytes => m_Session.PrimitiveTypes?.PointerSize > 0 ? m_Session.PrimitiveTypes.PointerSize : 4;

	public bool IsContentsReadable(bool useLiveMode) => !useLiveMode && !m_Session.GdbExited && !m_Session.IsRunning;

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

	public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		m_Host.OnMemoryWatchRequested(new GdbCompletionHost.MemoryWatchRequest(start, count, dataWidth, dataFormat, false));
	}

	public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		m_Host.OnMemoryWatchRequested(new GdbCompletionHost.MemoryWatchRequest(start, 1, dataWidth, dataFormat, true));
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
	/// One read: GDB reads the range on a pool thread; a range GDB cannot read comes back as
	/// skipped bytes.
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
				if (m_Owner.IsContentsReadable(m_UseLiveEngine))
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
