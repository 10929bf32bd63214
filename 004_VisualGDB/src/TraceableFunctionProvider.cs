/*
 * Exposes a debugger host's functions and global variables to tracing. GetFunctions registers this
 * object as a host listener on its first call and builds the tracepoint list once, as a single
 * function group. On each call it also rebuilds the global-variable data items when the host
 * version has moved, then raises Changed. ResolveDebugLocation and ResolveArgument turn frame
 * locations and argument indexes into binary offsets through the address map. They use register
 * tables built once from the platform entry whose ELF machine ID matches. The nested forwarder
 * passes resolver calls on to the function group, which exists only after GetFunctions has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public class TraceableFunctionProvider : TraceableBase, ITraceableSource, ITraceableProvider
{
	protected readonly TraceContext2 Host;
	readonly IAddressMap InterestingObjects;
	readonly TraceOptions m_Options;
	ITracepointDescriptor[] m_Tracepoints;
	ITraceableDataItem[] m_AdvancedAnalysisData;
	EventHandler m_AdvancedAnalysisDataChanged;
	/// <summary>
	/// Starts at 0 and is swapped atomically to 1, so AddListener runs only once even if
	/// GetFunctions is called concurrently.
	/// </summary>
	int m_ListenerRegistered;
	/// <summary>
	/// Indexed by argument number; each entry is that argument register's position in the
	/// platform's DWARF register list, or -1 if the list lacks it.
	/// </summary>
	int[] m_FunctionArgumentRegIDs;
	int[] m_FrameBaseRegIDs;
	bool m_RegisterMapsInitialized;
	TraceableFunctionGroup m_FunctionGroup;
	readonly IResolver3 m_Resolver;

	public ISettingsSource Platform { get; private set; }

	public TracingOptions Target { get; private set; }

	public IModule[] Modules => Host.Modules;

	public IEnumerable<ITraceableDataItem2> EnumerateDataItems(ExportOptions aFilter = ExportOptions.Compact)
	{
		foreach (var module in Modules)
		{
			using (var item = module.CreateDataItem(aFilter))
			{
				if (item != null)
					yield return item;
			}
		}
	}

	public int Version => Host.Version;

	/// <summary>
	/// Host version at which DataItems were last built; together with a null DataItems check it
	/// decides when GetFunctions rebuilds them.
	/// </summary>
	int m_RefreshId = -1;

	public TraceableFunctionProvider(TraceContext2 aHost, IAddressMap aObjects, TraceOptions aOptions = TraceOptions.None)
	{
		Host = aHost;
		InterestingObjects = aObjects;
		m_Options = aOptions;
		m_Resolver = new ResolverForwarder(this);
	}

	public ITraceableDataItem[] DataItems
	{
		private set { m_AdvancedAnalysisData = value; }
		get { return m_AdvancedAnalysisData; }
	}

	public event EventHandler Changed
	{
		// Lock-free add: it combines with the latest delegate and retries until CompareExchange
		// confirms no other thread replaced the field meanwhile.
		add
		{
			EventHandler Prev = m_AdvancedAnalysisDataChanged;
			EventHandler Cur;
			do
			{
				Cur = Prev;
				EventHandler combined = (EventHandler)Delegate.Combine(Cur, value);
				Prev = Interlocked.CompareExchange(ref m_AdvancedAnalysisDataChanged, combined, Cur);
			} while (Prev != Cur);
		}
		remove
		{
			EventHandler Prev = m_AdvancedAnalysisDataChanged;
			EventHandler Cur;
			do
			{
				Cur = Prev;
				EventHandler combined = (EventHandler)Delegate.Remove(Cur, value);
				Prev = Interlocked.CompareExchange(ref m_AdvancedAnalysisDataChanged, combined, Cur);
			} while (Prev != Cur);
		}
	}

	public ITracepointDescriptor[] GetFunctions(ISettingsSource aSettings, TracingOptions aOptions)
	{
		if (Interlocked.Exchange(ref m_ListenerRegistered, 1) == 0)
			Host.AddListener(this);

		Host.EnsureLoaded(true);
		// Built only once, so Platform and Target keep the first call's arguments and later calls
		// cannot change them.
		if (m_Tracepoints == null)
		{
			Platform = aSettings;
			Target = aOptions;
			List<ITracepointDescriptor> Items = new List<ITracepointDescriptor>();
			AddFunctions(Items, aSettings, aOptions);
			m_Tracepoints = Items.ToArray();
		}
		int CurState = Host.Version;
		// Example: if Host.Version moves from 3 to 4 between calls, the items are rebuilt and
		// Changed fires; at an unchanged version the cached array is kept.
		if ((CurState != m_RefreshId) || (DataItems == null))
		{
			List<ITraceableDataItem> Aux = new List<ITraceableDataItem>();
			CollectDataItems(Aux);
			DataItems = Aux.ToArray();
			m_RefreshId = CurState;
			m_AdvancedAnalysisDataChanged?.Invoke(this, EventArgs.Empty);
		}
		return m_Tracepoints;
	}

	protected virtual void CollectDataItems(List<ITraceableDataItem> aList)
	{
		foreach (var v in EnumerateDataItems(ExportOptions.Compact))
		{
			try
			{
				// The third argument is true only when the host has more than one module; the last
				// is true when the variable carries the Dynamic flag.
				aList.Add(new GlobalsDataSource(v.Variable, Platform, Target, Modules.Length > 1, (v.Variable.Flags & VariableFlags.Dynamic) != 0));
			}
			catch (Exception ex)
			{
				// One failing variable is logged and skipped, so the remaining globals are still
				// listed.
				Diagnostics2.Log.Error(ex, "failed to enumerable global variables");
			}
		}
	}

	protected virtual void AddFunctions(List<ITracepointDescriptor> aItems, ISettingsSource aSettings, TracingOptions aOptions)
	{
		aItems.Add(m_FunctionGroup = new TraceableFunctionGroup(Host.Debugger, this, "Traceable Functions"));
	}

	void EnsureRegisterMaps(int aMachineType)
	{
		if (m_RegisterMapsInitialized)
			return;
		// If no platform matches, this throws before the flag is set, so the next call searches
		// again.
		var platform = KnownDataFiles.TraceablePlatforms.Value.FirstOrDefault(p => p.ELFMachineID == aMachineType);
		if (platform == null)
			throw new Exception(string.Format("ELF machine ID {0} not listed in tracing platforms", aMachineType));
		string[] RegsArgs = TraceablePlatform.ExpandRegisterList(platform.FunctionArgumentRegisters);
		string[] RegsFrameRelated = TraceablePlatform.ExpandRegisterList(platform.FrameRelatedRegisters);

		string[] DWARFRegs = TraceablePlatform.ExpandRegisterList(platform.DWARFRegisters);
		// Example: argument registers "A,B" against DWARF list "X,A,B" give IDs 1,2; a name not in
		// the DWARF list maps to -1.
		if (RegsArgs != null)
			m_FunctionArgumentRegIDs = RegsArgs.ArraySelect(r => DWARFRegs.IndexOf(d => d == r).GetValueOrDefault(-1));
		if (RegsFrameRelated != null)
			m_FrameBaseRegIDs = RegsFrameRelated.ArraySelect(r => DWARFRegs.IndexOf(d => d == r).GetValueOrDefault(-1));
		m_RegisterMapsInitialized = true;
	}

	public virtual TraceOperand ResolveDebugLocation(int aFrame, DebugFrame aDebugFrame)
	{
		DebugRegisterInfo info = aDebugFrame?.GetRegisterInfo();
		if (info == null)
			return null;

		switch (info)
		{
			case DebugRegisterInfo.AddressInfo es:
				int Ptr = InterestingObjects.GetBinaryOffset(aFrame, es.Address);
				// A negative offset from the map means the address is not tracked, so the method
				// falls through to return null.
				if (Ptr >= 0)
					return new TraceOperand.ContextOperand(Ptr, es.Cast);
				break;
			case DebugRegisterInfo.ArgumentInfo fa:
				EnsureRegisterMaps(aFrame);
				// A missing register table gives null here, which becomes -1, and no operand is
				// produced.
				int ArgReg = (m_FunctionArgumentRegIDs?.TryGet2(fa.ArgumentIndex)).GetValueOrDefault(-1);
				int Loc = ArgReg >= 0 ? InterestingObjects.GetBinaryOffset(aFrame, ArgReg) : -1;
				if (Loc >= 0)
					return new TraceOperand.ContextPointerOperand(Loc, fa.Cast, aDebugFrame.IsAtEntry && HasOption(TraceOptions.FastFramePointerHandling));
				break;
		}
		return null;
	}

	bool HasOption(TraceOptions aFlags) => (m_Options & aFlags) != 0;

	public virtual TraceOperand ResolveArgument(int aFrame, int aArgument, DebugFrame aDebugFrame)
	{
		EnsureRegisterMaps(aFrame);
		// Away from function entry, argument registers are used only if the frame's first location
		// piece is an expression based on a frame-related register.
		if (aDebugFrame == null || !aDebugFrame.IsAtEntry)
		{
			var piece = aDebugFrame?.Pieces?.FirstOrDefault() as DebugFrame.LocationPiece.ExpressionPiece;
			if (piece == null || m_FrameBaseRegIDs?.Contains(piece.Register) != true)
				return null;
		}

		int Loc = (m_FunctionArgumentRegIDs?.TryGet2(aArgument)).GetValueOrDefault(-1);
		if (Loc >= 0)
		{
			int Addr = InterestingObjects.GetBinaryOffset(aFrame, Loc);
			if (Addr >= 0)
				return new TraceOperand.ContextOperand(Addr, 0);
		}
		return null;
	}

	public ITracepointProvider[] FindFunctions(string aName)
	{
		// Read once into a local; before GetFunctions it is null, and null rather than an empty
		// array is returned.
		var traced = m_Tracepoints;
		if (traced == null)
			return null;
		return traced.SelectMany(item => ((IEnumerable<ITracepointProvider>)item.FindByName(aName)).EnsureNotNull()).ToArray();
	}

	/// <summary>
	/// Does nothing until GetFunctions has created the function group.
	/// </summary>
	public void ApplyDataItem(ITraceableDataItem2 aItem, IAccessInfo aAccess) => m_FunctionGroup?.Apply(aItem, aAccess);

	public bool IsLoaded => m_Tracepoints != null;

	public IEnvironment Environment => Host;

	public IResolver3 Resolver => m_Resolver;

	/// <summary>
	/// Returns Verbose for every module and access, whatever is passed in.
	/// </summary>
	public ExportOptions GetAccessScope(IModule aModule, IAccessInfo aAccess) => ExportOptions.Verbose;

	class ResolverForwarder : IResolver3, IMemoryReader
	{
		readonly TraceableFunctionProvider m_Owner;

		public ResolverForwarder(TraceableFunctionProvider aOwner)
		{
			m_Owner = aOwner;
		}

		public void ForwardTrace(BinaryTagWriter aWriter)
		{
			m_Owner.m_FunctionGroup?.ForwardTrace(aWriter);
		}

		public CodeRange ReadMemory(ulong aAddress, int aSize)
		{
			// Returns a default CodeRange while the function group does not yet exist.
			return m_Owner.m_FunctionGroup?.ReadMemory(aAddress, aSize) ?? default(CodeRange);
		}
	}
}
