using System;
using System.Collections.Generic;
using System.Linq;
using LanlaLix.Logic;

/// <summary>
/// Stand-in at the boundary of the embedded profiler framework (the target-side instrumentation
/// and its host, in no part): what a session's framework knows of the target: the instrumented
/// functions (each reported by its index when enabled), the RTOS object types it can trace, the
/// tick calibration and the time spent in the framework. MbedSettingsBase.Profiler holds it;
/// nothing makes one (the framework's host that fills it is the missing engine), so real-time
/// watch runs on the raw data channel alone.
/// </summary>
internal class ProfilerContext
{
	/// <summary>
	/// The time the application ran and the part of it the framework took.
	/// </summary>
	public struct OverheadSnapshot
	{
		public ulong TotalAppTime;
		public ulong TotalOverhead;
	}

	/// <summary>
	/// A function that the framework instruments: its symbol and its index in the target's table.
	/// </summary>
	public class InstrumentedFunction
	{
		public ElfSymbol Symbol;
		public int Index;
	}

	readonly Dictionary<string, ElfSymbol> _Symbols = new Dictionary<string, ElfSymbol>();
	readonly Dictionary<string, InstrumentedFunction> _Functions = new Dictionary<string, InstrumentedFunction>();
	readonly HashSet<int> _ReportedFunctions = new HashSet<int>();
	OverheadSnapshot _Overhead;

	/// <summary>
	/// The target's ticks per second were measured.
	/// </summary>
	public event Action<long> TicksCalibrated;

	/// <summary>
	/// The framework on the target finished its initialization.
	/// </summary>
	public event EventHandler Initialized;

	/// <summary>
	/// Whether the framework reports the RTOS threads (the threads watch preset and names).
	/// </summary>
	public bool SupportsRTOSThreads;

	/// <summary>
	/// Whether the project enabled real-time analysis of functions.
	/// </summary>
	public bool FunctionProfilingEnabled;

	/// <summary>
	/// Whether the target stops when its trace buffer overflows.
	/// </summary>
	public bool StopOnOverflow;

	/// <summary>
	/// The RTOS object types the framework can trace, by their type name.
	/// </summary>
	public readonly Dictionary<string, RTOSObject> RTOSObjectTypes = new Dictionary<string, RTOSObject>();

	public ElfSymbol FindSymbol(string name) => name != null && _Symbols.TryGetValue(name, out var symbol) ? symbol : default(ElfSymbol);

	/// <summary>
	/// Null when the function is not instrumented.
	/// </summary>
	public InstrumentedFunction FindInstrumentedFunction(string name) => name != null && _Functions.TryGetValue(name, out var function) ? function : null;

	public IEnumerable<string> InstrumentedFunctionNames() => _Functions.Keys.ToArray();

	/// <summary>
	/// Turns the reporting of the instrumented function with that index on or off.
	/// </summary>
	public void SetFunctionReporting(int index, bool enabled)
	{
		lock (_ReportedFunctions)
		{
			if (enabled)
				_ReportedFunctions.Add(index);
			else
				_ReportedFunctions.Remove(index);
		}
	}

	public OverheadSnapshot GetOverhead() => _Overhead;

	/// <summary>
	/// The target is about to run again (GDB resumes it): the framework's host has nothing of its
	/// own to send before that.
	/// </summary>
	public void OnTargetResuming(GdbSession2 session)
	{
	}

	/// <summary>
	/// The target restarted its stream: the overhead counted so far is dropped.
	/// </summary>
	public void OnTargetReset() => _Overhead = default(OverheadSnapshot);
}
