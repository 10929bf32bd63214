/*
 * Presents the RTOS threads reported by a provider as debugger threads, and adds synthetic core
 * threads for code that no provider thread claims and for each core of a multi-core target. The
 * thread list is cached in _Threads, rebuilt on demand by PopulateThreadsIfNeeded and dropped by
 * ResetThreadCache or ResetThreadState. Selecting a suspended thread saves the live registers into
 * _GdbMonitorRegisterBackups and then writes that thread's saved registers into GDB.
 * RestoreMonitorRegisters writes the saved values back. The provider receives this same instance
 * and uses the Evaluate, Read and Disassemble methods to inspect the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility;
using System.Windows;
using System.Windows.Controls;
using Dravidor;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.BaseTypes;
using System.Windows.Threading;
using BSPEngine;

class VirtualThreadPlugin : ProjectFileAssociatedMarshalByRefObject, IGlobalExpressionEvaluator, IThreadMapper
{
	// The session maps a stopped core to its thread, drops the thread list at each stop and puts
	// the real registers back before the target resumes.
	int IThreadMapper.Map(int rawThreadId) => MapToVirtualThreadId(rawThreadId);
	void IThreadMapper.SendThreadEvents() => ResetThreadCache();
	bool IThreadMapper.Refresh() => ResetThreadState();

	IVirtualThreadProvider _Provider;
	Dictionary<int, IVirtualThread> _Threads;
	GdbSession2 _Connection;
	/// <summary>
	/// GDB thread IDs of the hardware cores. They are fetched once and kept across resets, and an
	/// empty array means a single core.
	/// </summary>
	private int[] _CoreIds;
	readonly GdbCompletionHost _DebugSession;
	/// <summary>
	/// Thread whose registers GDB currently holds. Null forces the next SelectThread call to do the
	/// work again.
	/// </summary>
	private IVirtualThread _CurrentThread;
	/// <summary>
	/// Provider's notion of the running thread, queried at most once until ResetThreadState clears
	/// _ActiveThreadIdInitialized.
	/// </summary>
	private int? _ActiveThreadId;
	private bool _ActiveThreadIdInitialized;
	/// <summary>
	/// Real register values from before the first override, keyed case-insensitively. A register is
	/// backed up only once, so a second selection cannot replace the real value with another
	/// thread's saved value.
	/// </summary>
	private Dictionary<string, ulong> _GdbMonitorRegisterBackups = new Dictionary<string, ulong>(StringComparer.InvariantCultureIgnoreCase);

	public VirtualThreadPlugin(IVirtualThreadProvider provider, GdbSession2 connection, GdbCompletionHost session)
	{
		_Provider = provider;
		_Connection = connection;
		_DebugSession = session;
	}

	public int[] ThreadIds
	{
		get
		{
			Diagnostics2.Log.Info("Virtual thread IDs requested.");
			PopulateThreadsIfNeeded();
			if (_Threads == null)
				return new int[0];
			List<int> result = new List<int>();
			foreach (var kv in _Threads)
				result.Add(kv.Key);
			return result.ToArray();
		}
	}

	public IGDBSession GDBSession
	{
		get { return _DebugSession.Session.GDBSession; }
	}

	/// <summary>
	/// hasCurrent is true when no provider thread reports itself as executing. In that case a
	/// synthetic thread stands in for the running code. Example: provider IDs 1..3, none executing,
	/// single core adds CoreThread 4 with CoreNumber 0, named "CPU Thread".
	/// </summary>
	private void PopulateThreadsIfNeeded()
	{
		if (_Threads == null)
		{
			IVirtualThread[] threads = null;
			var result = new Dictionary<int, IVirtualThread>();

			try
			{
				Diagnostics2.Log.Info("Querying thread list from the thread provider...");
				threads = _Provider.GetVirtualThreads(this);
			}
			catch (Exception ex)
			{
				// A failing provider is logged and the list falls back to core threads only.
				Diagnostics2.Log.Error(ex, "failed to query thread list");
			}

			bool hasCurrent = true;
			int ordinalMax = 0;
			if (threads != null)
				foreach (var th in threads)
					if (th != null)
					{
						// A duplicate UniqueID keeps the last thread with that ID.
						result[th.UniqueID] = th;
						if (th.IsCurrentlyExecuting)
							hasCurrent = false;
						ordinalMax = Math.Max(ordinalMax, th.UniqueID);
					}

			try
			{
				// Failures while querying cores are swallowed, which leaves the target treated as
				// single-core.
				if (_CoreIds == null)
					_CoreIds = ((GdbDebugger)_Connection)?.GetThreadIds()?.ToArray();
			}
			catch
			{
			}

			if (_CoreIds == null)
				_CoreIds = new int[0];

			if (hasCurrent || _CoreIds.Length > 1)
			{
				// On multi-core targets each core gets a thread even when a provider thread is
				// executing. Example: cores [1,2] with provider IDs 1..3 yields IDs 4 and 5 for
				// cores 1 and 2.
				if (_CoreIds.Length > 1)
				{
					foreach (var id in _CoreIds)
					{
						int toAdd = id;
						if (result.ContainsKey(toAdd))
							toAdd = ++ordinalMax;

						result[toAdd] = new CoreThread(toAdd) { CoreNumber = id };
					}
				}
				else
					result[ordinalMax + 1] = new CoreThread(ordinalMax + 1);
			}

			_Threads = result;
		}
	}

	/// <summary>
	/// Returns null when the ordinal is unknown or neither "pc" nor "r15" can be found.
	/// </summary>
	public ulong? GetProgramCounter(int ordinal)
	{
		PopulateThreadsIfNeeded();
		IVirtualThread th = null;
		if (_Threads == null || !_Threads.TryGetValue(ordinal, out th))
			return null;

		if (th.IsCurrentlyExecuting)
		{
			CoreThread me = th as CoreThread;
			// Threads on other cores are read live from their own GDB thread, because only the
			// default core is ever overridden.
			if (me != null && IsMultiCore && me.CoreNumber != _CoreIds[0])
				return KeyValueSplitter.TryParseNumber(_Connection.EvaluateExpression("$pc", me.CoreNumber, -1, true));

			// No overrides are active, so the live registers belong to the executing code.
			// Otherwise the backup holds its real PC if it was overridden.
			if (_GdbMonitorRegisterBackups.Count == 0)
				return KeyValueSplitter.TryParseNumber(_Connection.EvaluateExpression("$pc", IsMultiCore ? _CoreIds[0] : -1, -1, true));

			if (!_GdbMonitorRegisterBackups.TryGetValue("pc", out var val))
				if (!_GdbMonitorRegisterBackups.TryGetValue("r15", out val))
					return KeyValueSplitter.TryParseNumber(_Connection.EvaluateExpression("$pc", IsMultiCore ? _CoreIds[0] : -1, -1, true));
			return val;
		}
		else
		{
			// Suspended threads report the PC stored in their saved registers and fall back to r15
			// when no "pc" entry exists.
			var regs = th.GetSavedRegisters().ToOverridingDictionary(x => x.Key, x => (ulong?)x.Value, StringComparer.InvariantCultureIgnoreCase);
			ulong? val = regs.GetOrDefault("pc");
			if (!val.HasValue)
				return regs.GetOrDefault("r15");
			return val;
		}
	}

	private bool IsMultiCore => _CoreIds != null && _CoreIds.Length > 1;

	/// <summary>
	/// Failures leave _CurrentThread null so the next call retries instead of assuming the
	/// registers were loaded.
	/// </summary>
	public void SelectThread(int ordinal)
	{
		// Right after a stop the list is stale, but if the provider's active thread is requested
		// and nothing is overridden, the live registers already belong to it. This check avoids
		// querying the thread list.
		if (_Threads == null && _ActiveThreadIdInitialized && _ActiveThreadId.HasValue && ordinal == _ActiveThreadId.Value && _GdbMonitorRegisterBackups.Count == 0)
			return;

		PopulateThreadsIfNeeded();
		IVirtualThread th = null;

		if (_Threads == null || !_Threads.TryGetValue(ordinal, out th))
			return;

		if (th == _CurrentThread)
			return;

		List<string> regUpdateCommands = new List<string>();


		CoreThread me = th as CoreThread;
		// Another core is shown by switching GDB's selected thread, with no register writes.
		if (me != null && IsMultiCore && me.CoreNumber != _CoreIds[0])
		{
			//This is a thread pointing to a non-default core.
			_Connection.ExecuteMi($"-thread-select {me.CoreNumber}", default(CommandOptions2));
		}
		else if (th.IsCurrentlyExecuting)
		{
			//This is the default thread, which is already executing.
		  RestoreMonitorRegisters();
		}
		else
		{
			try
			{

				// Overrides are always applied on the default core.
				if (IsMultiCore)
					_Connection.ExecuteMi($"-thread-select {_CoreIds[0]}", default(CommandOptions2));

				var regs = th.GetSavedRegisters();
				//Perform the backup BEFORE 'flushregs' since it will also reload the current register values, which will clear overridden values without the backup
				regUpdateCommands.Add("-interpreter-exec console flushregs");

				if (regs != null)
					foreach (var kv in regs)
					{
						if (!_GdbMonitorRegisterBackups.ContainsKey(kv.Key))
						{
							// A register whose live value cannot be read is skipped entirely and
							// is not overridden, so it never lacks a backup.
							var val = EvaluateIntegralExpression("$" + kv.Key);
							if (!val.HasValue)
								continue;
							_GdbMonitorRegisterBackups[kv.Key] = val.Value;
						}
						regUpdateCommands.Add($"-gdb-set ${kv.Key}=0x{kv.Value:x}");
					}

				if (!DisableDispatcherPumping(regUpdateCommands))
				{
					_CurrentThread = null;
					return;
				}
			}
			catch
			{
				//We can run into exceptions when the processor does not respond, which is OK, the thread is just not recorded as selected
				_CurrentThread = null;
				return;
			}

		}

		_CurrentThread = th;
	}

	public bool ResetThreadState()
	{
		// Remembered before clearing so GDB's selection can return to the user's core after
		// restoring. CoreNumber 0 marks the single-core thread.
		int coreId = (_CurrentThread as CoreThread)?.CoreNumber ?? 0;
		_Threads = null;
		_ActiveThreadIdInitialized = false;
		_CurrentThread = null;

		bool reset = RestoreMonitorRegisters();

		// Backups are dropped even when the restore failed.
		_GdbMonitorRegisterBackups.Clear();
		if (coreId > 0 && IsMultiCore && coreId != _CoreIds[0])
			_Connection.ExecuteMi($"-thread-select {coreId}", default(CommandOptions2));

		return reset;
	}

	/// <summary>
	/// Example: backups {pc=0x8001234} on a multi-core target produce "-thread-select &lt;default
	/// core&gt;", "flushregs", "-gdb-set $pc=0x8001234".
	/// </summary>
	private bool RestoreMonitorRegisters()
	{
		if (_GdbMonitorRegisterBackups.Count == 0)
		{
			// With nothing to restore, this only reselects the default core so later reads hit it.
			if (IsMultiCore)
				_Connection.ExecuteMi($"-thread-select {_CoreIds[0]}", default(CommandOptions2));
			return true;
		}

		List<string> regUpdateCommands = new List<string>();
		if (IsMultiCore)
			regUpdateCommands.Add($"-thread-select {_CoreIds[0]}");
		regUpdateCommands.Add("-interpreter-exec console flushregs");
		foreach (var kv in _GdbMonitorRegisterBackups)
			regUpdateCommands.Add($"-gdb-set ${kv.Key}=0x{kv.Value:x}");

		return DisableDispatcherPumping(regUpdateCommands);
	}

	/// <summary>
	/// Runs the command batch with the current WPF dispatcher's processing disabled, so no queued
	/// UI work runs between the register writes.
	/// </summary>
	private bool DisableDispatcherPumping(List<string> regUpdateCommands)
	{
		using (Dispatcher.CurrentDispatcher?.DisableProcessing())
		{
			if (AppHost.ActionRunner.Settings.Embedded.Other.ParallelizeRegisterUpdatingCommands)
			{
				// Parallel mode fails as soon as any result is null or unsuccessful.
				var results = _Connection.ExecuteParallel(regUpdateCommands.ToArray());
				if (results == null)
					return false;
				foreach (var g in results)
					if (g == null || !g.Succeeded)
						return false;
				return true;
			}
			else
			{
				bool success = true;
				// Sequential mode still sends every command after a failure and reports false at
				// the end.
				foreach (string cmd in regUpdateCommands)
				{
					var res = _Connection.ExecuteMi(cmd);
					if (res == null || !res.Succeeded)
						success = false;
				}

				return success;
			}
		}
	}

	public string EvaluateRawExpression(string expression)
	{
		return _Connection.EvaluateExpression(expression, -1, -1, true);
	}

	/// <summary>
	/// Evaluates in GDB's current context and converts the text to a pointer-sized integer. Returns
	/// null when GDB gives nothing or the text is not integral.
	/// </summary>
	public ulong? EvaluateIntegralExpression(string expression)
	{
		Diagnostics2.Log.Info("Evaluating " + expression + " for virtual thread plugin...");
		var str = _Connection.EvaluateExpression(expression, -1, -1, true);
		Diagnostics2.Log.Info("Result: " + str);

		if(str == null)
			return null;

		var expr = VisualGDBExpressions.ExpressionEvaluatorHelper.ChangeType(str, new CTypeParser.TypeDescriptor.PointerType(), _Connection.PrimitiveTypes.PointerSize) as VisualGDBExpressions.ExpressionValue.Integral;
		if (expr == null)
		{
			Diagnostics2.Log.Info("Failed to parse result");
			return null;
		}

		Diagnostics2.Log.Info($"Parsed result: 0x{expr.Value:x8}");

		return expr.Value;
	}

	/// <summary>
	/// A quoted result is unescaped directly. Otherwise the text is parsed as a pointer and the
	/// string is taken from the suffix after the number.
	/// </summary>
	public string EvaluateStringExpression(string expression)
	{
		string str = _Connection.EvaluateExpression(expression, -1, -1, true);
		if (str == null)
			return null;

		GdbSession.StripRepeats(ref str);
		if (str.StartsWith("\"") && str.EndsWith("\""))
			return KeyValueSplitter.Unescape(str);

		var expr = VisualGDBExpressions.ExpressionEvaluatorHelper.ChangeType(str, new CTypeParser.TypeDescriptor.PointerType(), _Connection.PrimitiveTypes.PointerSize) as VisualGDBExpressions.ExpressionValue.Integral;
		
		if (expr == null || expr.Suffix == null)
			return null;

		if (expr.Suffix.TrimStart().StartsWith("<"))
		{
			//If the variable itself is implemented as a pointer to constant char, GDB produces something like "0x1234 <Some cost char array here>"
			int idx = expr.Suffix.IndexOf(">");
			// Keeps only the text after the closing '>', dropping the symbol annotation.
			if (idx != -1)
				return KeyValueSplitter.Unescape(expr.Suffix.Substring(idx + 1).Trim());
		}

		return KeyValueSplitter.Unescape(expr.Suffix.Trim());
	}

	/// <summary>
	/// Returns an empty array when the address expression cannot be evaluated.
	/// </summary>
	public SimpleInstruction[] DisassembleMemory(string expression, int wordCount)
	{
		ulong? val = EvaluateIntegralExpression(expression);
		if (val == null)
			return new SimpleInstruction[0];
		return ((IEnumerable<GdbSession2.DisassembledInstruction>)_Connection.GetLines(val.Value, wordCount)).EnsureNotNull().Select(i => new SimpleInstruction { Address = i.Address, Text = i.Text }).ToArray();
	}

	public byte[] ReadMemoryBlock(string expression, int wordSizeInBytes)
	{
		ulong? val = EvaluateIntegralExpression(expression);
		if (val == null)
			return new byte[0];
		uint actualSize;
		// The byte count actually read is discarded, and the caller sees only the returned array.
		return _Connection.ReadMemory(val.Value, wordSizeInBytes, out actualSize);
	}

	/// <summary>
	/// Resolution order: provider's active thread ID, then the core thread for this raw ID, then
	/// the first executing thread in the dictionary, then 1. Example: single core, provider IDs
	/// 1..3 none executing gives 4, because CoreThread 4 has CoreNumber 0 and matches no raw ID.
	/// </summary>
	public int MapToVirtualThreadId(int coreId)
	{
		if (!_ActiveThreadIdInitialized)
		{
			_ActiveThreadId = (_Provider as IVirtualThreadProvider2)?.GetActiveVirtualThreadId(this);
			_ActiveThreadIdInitialized = true;
		}

		if (_ActiveThreadId != null)
			return _ActiveThreadId.Value;

		PopulateThreadsIfNeeded();
		if (_Threads != null)
		{
			foreach (var kv in _Threads)
			{
				CoreThread me = kv.Value as CoreThread;
				if (me != null && me.CoreNumber == coreId)
					return kv.Key;
			}

			foreach (var kv in _Threads)
				if (kv.Value.IsCurrentlyExecuting)
					return kv.Key;
		}

		return 1; //Default thread
	}

	public string GetThreadName(int ordinal)
	{
		PopulateThreadsIfNeeded();
		IVirtualThread th = null;
		if (_Threads == null || !_Threads.TryGetValue(ordinal, out th))
			return null;

		return th.Name;
	}

	public void ResetThreadCache()
	{
		Diagnostics2.Log.Info($"Resetting cached virtual threads ({_Threads != null})");
		// Unlike ResetThreadState, this keeps the active thread ID, the current thread and the
		// register backups.
		_Threads = null;
	}

	public string GetThreadPriority(int ordinal)
	{
		PopulateThreadsIfNeeded();
		IVirtualThread th = null;
		if (_Threads == null || !_Threads.TryGetValue(ordinal, out th))
			return null;

		// Only providers' threads implementing IVirtualThread2 carry a priority.
		if(th is IVirtualThread2)
			return (th as IVirtualThread2).Priority;

		return null;
	}

	/// <summary>
	/// Returns null when the provider lacks IVirtualThread2Provider2 features or creates no
	/// contents. Saved user settings are pushed to the provider before the toolbar is built.
	/// </summary>
	internal IEnumerable<FrameworkElement> GetToolbarItems(GdbCompletionHost session)
	{
		var p2 = _Provider as IVirtualThreadProvider2;

		if (p2 == null)
			return null;

		var ud = (session.Session._UpdatedPreferences?.GetValue(false) as VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase)?.RTOSThreadPluginSettings;
		if (ud != null)
			p2.SetConfiguration(PropertyDictionary.ReadPropertyDictionary(ud));

		// Subscribes so that provider settings changed through the toolbar are saved when the
		// session closes.
		session.CloseRequested += HandleCloseRequested_OnSessionThread;

		var result = p2.CreateToolbarContents();
		if (result == null)
			return null;

		return result.OfType<FrameworkElement>();
	}

	private void HandleCloseRequested_OnSessionThread(object arg1, EventArgs arg2)
	{
		var p2 = _Provider as IVirtualThreadProvider2;

		if (p2 != null)
		{
			// Preferences are written only when the provider reports a changed configuration.
			var wcfg = p2.GetConfigurationIfChanged();
			if (wcfg != null)
			{
				var session = arg1 as GdbCompletionHost;
				var prefs = session.Session._UpdatedPreferences.GetValue(true) as VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase;
				if (prefs != null)
				{
					prefs.RTOSThreadPluginSettings = PropertyDictionary.MakePropertyDictionary(wcfg);
					session.Session._UpdatedPreferences.Save();
				}
			}
		}
	}

	public GDBSymbolWithOffset TryGetMeaningulSymbolName(ulong address)
	{
		ulong offset;
		// FormatLocation supplies both the symbol text and the offset from it.
		return new VisualGDBExtensibility.GDBSymbolWithOffset(_Connection.FormatLocation(address, out offset), offset);
	}

	/// <summary>
	/// Stands for code running on a core without a provider thread. It always counts as executing
	/// and has no saved registers, so selecting it never writes registers.
	/// </summary>
	class CoreThread : IVirtualThread
	{
		public int CoreNumber { get; set; }
		private readonly int _UniqueID;
		public CoreThread(int uniqueID)
		{
			_UniqueID = uniqueID;
		}

		public string Name
		{
			get
			{
				if (CoreNumber == 0)
					return "CPU Thread";
				else
					return $"Core #{CoreNumber}";
			}
		}

		public int UniqueID => _UniqueID;
		public bool IsCurrentlyExecuting => true;
		public IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters() => null;
	}
}
