using System;
using System.Collections.ObjectModel;
using System.Linq;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// What the Live Watch window shows: the variables added to it (by expression from the editor,
	/// or by address and type from the advanced analysis views), each read from the target's memory
	/// through the live watch engine of the debug session while the program runs, and formatted by
	/// the default formatter of its type (for a variable of unknown type, the first one of its
	/// size). The variables stay when the session ends; the next session's engine reads them again.
	/// </summary>
	public class LiveWatchController
	{
		readonly LiveWatchFormatterRegistry _Formatters = new LiveWatchFormatterRegistry();
		ILiveWatchEngine _Engine;

		public ObservableCollection<WatchedVariable> Variables { get; } = new ObservableCollection<WatchedVariable>();

		/// <summary>
		/// The engine of the session that started (null when it ended): variables added by
		/// expression are looked up again in its symbols.
		/// </summary>
		public void Initialize(ILiveWatchEngine engine)
		{
			_Engine = engine;
			foreach (var variable in Variables)
				if (variable.ResolveByName)
					Resolve(variable);
			Refresh();
		}

		/// <summary>
		/// Adds a variable by the name of a global (the expression under the editor's cursor).
		/// </summary>
		public WatchedVariable AddLiveVariable(string expression)
		{
			var variable = new WatchedVariable(expression, expression, 0, ScalarVariableType.Unknown, 0, true);
			if (_Engine == null)
				throw new Exception("Live watch needs a running debug session of a program with symbols");
			Resolve(variable);
			Add(variable);
			return variable;
		}

		/// <summary>
		/// Adds a variable at a known address with a known scalar type.
		/// </summary>
		public WatchedVariable AddLiveVariable(string title, string expression, ulong address, ScalarVariableType type)
		{
			var variable = new WatchedVariable(title ?? expression, expression, address, type, ScalarVariableTypeConverter.Instance.GetTypeSizeInBytes(type), false);
			Add(variable);
			return variable;
		}

		void Add(WatchedVariable variable)
		{
			Variables.Add(variable);
			Refresh(variable);
		}

		public void RemoveVariable(WatchedVariable variable) => Variables.Remove(variable);

		/// <summary>
		/// An engine over saved memory and a program's variables, for tests without a debug
		/// session; it reads nothing once the returned scope is disposed.
		/// </summary>
		public static IDisposable MakeEngineForTesting(MemoryReader memory, VariableSource variables, out ILiveWatchEngine engine)
		{
			var result = new TestingEngine(memory, variables);
			engine = result;
			return result;
		}

		/// <summary>
		/// The tree row of a node made by the engine.
		/// </summary>
		public static LiveWatchNodeAdapter CreateHighLevelNode(ILiveWatchNode node, IWatchHost host) => new LiveWatchNodeAdapter(node, host);

		class TestingEngine : ILiveWatchEngine, ILiveSymbolParser, ILiveMemoryManager, IDisposable
		{
			readonly MemoryReader _Memory;
			readonly VariableSource _Variables;
			bool _Disposed;

			public TestingEngine(MemoryReader memory, VariableSource variables)
			{
				_Memory = memory;
				_Variables = variables;
			}

			public ILiveSymbolParser Symbols => this;
			public ILiveMemoryManager Memory => this;

			public IPinnedVariable LookupVariable(string name) => _Variables.LookupVariable(name);

			/// <summary>
			/// The program's variables carry no named types here.
			/// </summary>
			public IPinnedVariableType LookupType(string name) => null;

			/// <summary>
			/// A value that cannot be read in full has no bytes.
			/// </summary>
			public LiveVariableValue ReadMemory(ulong address, int size)
			{
				if (_Disposed)
					throw new ObjectDisposedException("live watch test engine");
				var data = new byte[size];
				return new LiveVariableValue(DateTime.Now, _Memory.ReadMemory(address, data, 0, size) == size ? data : null);
			}

			public void Dispose() => _Disposed = true;
		}

		void Resolve(WatchedVariable variable)
		{
			var pinned = _Engine?.Symbols?.LookupVariable(variable.Settings.Expression);
			if (pinned == null)
			{
				variable.SetLocation(0, 0);
				variable.SetValue(null, "No global variable named " + variable.Settings.Expression);
				return;
			}
			variable.SetLocation(pinned.Address, pinned.Size);
		}

		/// <summary>
		/// Reads every enabled variable again (the window calls this periodically).
		/// </summary>
		public void Refresh()
		{
			foreach (var variable in Variables.ToArray())
				Refresh(variable);
		}

		void Refresh(WatchedVariable variable)
		{
			if (!variable.Settings.Enabled || variable.Size == 0)
				return;
			if (_Engine == null)
			{
				variable.SetValue(null, "No debug session");
				return;
			}

			try
			{
				var value = _Engine.Memory.ReadMemory(variable.Address, variable.Size);
				if (value.Value == null)
				{
					variable.SetValue(null, "Cannot read memory at 0x" + variable.Address.ToString("x"));
					return;
				}
				var formatter = (_Formatters.GetFormatter(variable.Type) ?? _Formatters.GetFormatters(variable.Size, variable.Type).FirstOrDefault()) as IDeprecatedLiveWatchFormatter;
				variable.SetValue(value, formatter?.FormatValue(value.Value) ?? BitConverter.ToString(value.Value));
			}
			catch (Exception ex)
			{
				variable.SetValue(null, ex.Message);
			}
		}

		/// <summary>
		/// One variable of the window: its saved settings (expression, type, enabled), where it
		/// stands in memory and the value last read.
		/// </summary>
		public class WatchedVariable : ObservableBase
		{
			public readonly LiveVariable Settings;
			public readonly string Title;
			public readonly ScalarVariableType Type;
			internal readonly bool ResolveByName;

			public ulong Address { get; private set; }
			public int Size { get; private set; }
			public LiveVariableValue? RawValue { get; private set; }
			public string Value { get; private set; }

			internal WatchedVariable(string title, string expression, ulong address, ScalarVariableType type, int size, bool resolveByName)
			{
				Settings = new LiveVariable { Expression = expression, Type = type.ToString() };
				Title = title;
				Address = address;
				Type = type;
				Size = size;
				ResolveByName = resolveByName;
			}

			internal void SetLocation(ulong address, int size)
			{
				Address = address;
				Size = size;
				OnPropertyChanged(nameof(Address));
			}

			internal void SetValue(LiveVariableValue? rawValue, string text)
			{
				RawValue = rawValue;
				if (Value == text)
					return;
				Value = text;
				OnPropertyChanged(nameof(Value));
			}
		}
	}
}
