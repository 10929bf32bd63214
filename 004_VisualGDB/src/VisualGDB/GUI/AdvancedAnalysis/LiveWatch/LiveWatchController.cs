using System;
using System.Collections.ObjectModel;
using System.Linq;
using Dravidor.GUI.Portable.Converters;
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
	/// Beside them, each live watch plug-in loaded for the session has its page.
	/// </summary>
	public class LiveWatchController : IProjectReportController
	{
		readonly LiveWatchFormatterRegistry _Formatters = new LiveWatchFormatterRegistry();
		ILiveWatchEngine _Engine;

		public ObservableCollection<WatchedVariable> Variables { get; } = new ObservableCollection<WatchedVariable>();

		/// <summary>
		/// The pages of the session's live watch plug-ins, one a plug-in.
		/// </summary>
		public ObservableCollection<LiveWatchPluginPage> PluginPages { get; } = new ObservableCollection<LiveWatchPluginPage>();

		LiveWatchViewBase _ActivePage;

		/// <summary>
		/// The page that the window shows (null while it shows the variables): it is activated, and
		/// each refresh updates its nodes.
		/// </summary>
		public LiveWatchViewBase ActivePage
		{
			get => _ActivePage;
			set
			{
				if (_ActivePage == value)
					return;
				_ActivePage?.OnDeactivated();
				_ActivePage = value;
				_ActivePage?.OnActivated();
			}
		}

		/// <summary>
		/// The engine of the session that started (null when it ended): variables added by
		/// expression are looked up again in its symbols. The pages of the previous session's
		/// plug-ins go; the given plug-ins (loaded for this session) get theirs.
		/// </summary>
		public void Initialize(ILiveWatchEngine engine, ILiveWatchPlugin[] plugins = null)
		{
			_Engine = engine;
			ActivePage = null;
			foreach (var page in PluginPages)
				page.Dispose();
			PluginPages.Clear();
			foreach (var plugin in plugins ?? new ILiveWatchPlugin[0])
				PluginPages.Add(new LiveWatchPluginPage(this, engine, plugin));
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
			if (_ActivePage != null)
			{
				_ActivePage.OnBackgroundUpdate();
				_ActivePage.RefreshNodes();
			}
		}

		/// <summary>
		/// The row selected in a page's tree.
		/// </summary>
		public GridItem SelectedNode { get; set; }

		/// <summary>
		/// The rows read values while the session runs.
		/// </summary>
		public bool EntryPointReached => _Engine != null;

		/// <summary>
		/// The window sets no breakpoints on watched values.
		/// </summary>
		public BreakpointController BreakpointController => null;

		/// <summary>
		/// The variables are kept in memory only: there is nothing to save when rows change.
		/// </summary>
		public void MarkVariablesAsChanged()
		{
		}

		/// <summary>
		/// The rows here carry no editor annotations, load no children in groups and are not
		/// edited in place: nothing to do for these.
		/// </summary>
		public void OnAnnotationLabelAttached(LiveWatchNodeAdapter node, bool attached)
		{
		}

		public void OnDynamicChildGroupLoaded(DynamicChildGroup group, WatchEntry[] children)
		{
		}

		public void ReplaceNode(NodeBase node, string name, string expression)
		{
		}

		/// <summary>
		/// The graphs of plotted values: none, as the window has no graph pane (LiveWatchPlotter
		/// stays out of the build, see the README) and no row here asks to be plotted.
		/// </summary>
		public IPlottingController GraphController => null;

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
