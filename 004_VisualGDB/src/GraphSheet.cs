using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using ZalmeZa.Debugging.Recording;
using VisualGDBExpressions;
using MeldeTia.Tools;
using GardaTec.Graphs.Backend;

public class GraphSheetManager : ObservableBase
{
	/// <summary>
	/// Factory shared by every node in every sheet. It is null until SetEvaluator runs; until then
	/// nodes are created unbound and CreateBinding returns null.
	/// </summary>
	ConfiguratorFactory _Evaluator;
	GraphHost _Host;
	/// <summary>
	/// Kept sorted by name through NormalizeSequence after loads, adds and renames. RemoveSheet
	/// does not re-sort, because removing an item keeps the remaining order.
	/// </summary>
	private readonly List<GraphSheet> _Sheets = new List<GraphSheet>();

	public GraphSheetManager(GraphHost host)
	{
		_Host = host;
	}

	/// <summary>
	/// Returns a fresh copy on every read, so callers can enumerate it while sheets are added or
	/// removed.
	/// </summary>
	public GraphSheet[] Sheets => _Sheets.ToArray();

	public event EventHandler SheetsLoaded;

	/// <summary>
	/// Rebinds every existing node to the new factory. Bind tears down the old configurator first,
	/// so passing null detaches and releases all nodes.
	/// </summary>
	public void SetEvaluator(ConfiguratorFactory evaluator)
	{
		_Evaluator = evaluator;
		foreach (var sheet in _Sheets)
			foreach (var node in sheet.Nodes)
				node.Bind(evaluator);
	}

	/// <summary>
	/// Replaces all content. Old nodes are disposed before the list is cleared so their
	/// configurators and timeline attachments are released. A null array at any level counts as
	/// empty. Nodes with an empty expression are dropped, but their band is still created, even if
	/// it ends up empty. Sorting runs once after every sheet is built, and SheetsLoaded fires after
	/// the Sheets change notification.
	/// </summary>
	public void LoadGraphs(DebuggerExpressionGraph[] graph)
	{
		foreach (var oldSheet in _Sheets)
			foreach (var oldNode in oldSheet.Nodes)
				oldNode.Dispose();
		_Sheets.Clear();
		foreach (var sheet in graph ?? new DebuggerExpressionGraph[0])
		{
			GraphSheet tgtSheet = new GraphSheet(this, sheet.Name);
			foreach (var band in sheet.Bands ?? new DebuggerExpressionGraph.DebuggerGraphBand[0])
			{
				SheetBand tgtBand = tgtSheet.AddBand();
				foreach (var node in band.Nodes ?? new DebuggerExpressionGraph.GraphVariableNode[0])
				{
					if (string.IsNullOrEmpty(node.Expression.Original))
						continue;

					tgtBand.AddNode(new GraphNode(tgtBand, node, _Evaluator));
				}
			}
			_Sheets.Add(tgtSheet);
		}
		NormalizeSequence();
		SheetsLoaded?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Builds new graph and band objects, but each exported node is the GraphNode's own Variable
	/// instance. Edits to Expression, GrapherID and Style made through the nodes therefore appear
	/// in the export.
	/// </summary>
	public DebuggerExpressionGraph[] ExportGraphs()
	{
		return _Sheets.Select(s => new DebuggerExpressionGraph
		{
			Name = s.Name,
			Bands = s.Bands.Select(b => new DebuggerExpressionGraph.DebuggerGraphBand
			{
				Nodes = b.Nodes2.Select(d => d.Variable).ToArray()
			}).ToArray()
		}).ToArray();
	}

	/// <summary>
	/// Does not check for an existing sheet with the same name; GetOrAddSheet is the variant that
	/// reuses one.
	/// </summary>
	public GraphSheet AddSheet(string name)
	{
		GraphSheet sheet = new GraphSheet(this, name);
		_Sheets.Add(sheet);
		NormalizeSequence();
		return sheet;
	}

	public GraphSheet GetOrAddSheet(string name)
	{
		GraphSheet result = FindSheet(name);
		if (result != null)
			return result;
		return AddSheet(name);
	}

	/// <summary>
	/// Case-insensitive: "Main" finds a sheet named "main". With duplicate names it returns the
	/// first one in sorted order.
	/// </summary>
	public GraphSheet FindSheet(string name) => _Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

	public void RemoveSheet(GraphSheet sheet)
	{
		if (_Sheets.Remove(sheet))
		{
			foreach (var node in sheet.Nodes)
				node.Dispose();
			OnPropertyChanged(nameof(Sheets));
		}
	}

	/// <summary>
	/// Sorts by case-insensitive ordinal comparison. List.Sort is not stable, so sheets whose names
	/// differ only in case may swap places between calls.
	/// </summary>
	private void NormalizeSequence()
	{
		_Sheets.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
		OnPropertyChanged(nameof(Sheets));
	}

	/// <summary>
	/// Asks the factory for a new scope on each call. The result is null when no evaluator is set
	/// or the factory returns no scope. Disposing the returned binding also disposes that scope.
	/// </summary>
	internal IGraphBinding CreateBinding(DataNode node)
	{
		IConnectionScope scope = _Evaluator?.CreateScope(node, null);
		if (scope == null)
			return null;
		return new ConfiguratorBinding(this, scope);
	}

	public static readonly int[] TimeSteps = { 0, 10, 30, 60, 300 };
	public static readonly int[] ValueSteps = { 0, 100, 200, 500, 1000, 5000 };
	public static readonly int[] SampleSteps = { 100, 200, 500, 1000, 5000 };

	/// <summary>
	/// Scope that only carries a StatusReport built from a caught exception. Its Connection,
	/// Session and Status2 are null, so the node gets no grapher or attachment, while its Status
	/// still shows the error.
	/// </summary>
	private class ErrorConfigurator : IConnectionScope, ISessionHost, IDisposable
	{
		private readonly StatusReport _Status;

		public ConnectionInfo Connection => null;

		public IConfigurable Session => null;

		public StatusReport Options => _Status;

		public IGrapher Status2 => null;

		public event EventHandler<ConfiguratorEventArgs> StateChanged;

		public void Initialize(GraphStyle style)
		{
		}

		public void LoadConfiguration(XmlNode node)
		{
		}

		public ErrorConfigurator(StatusReport status)
		{
			_Status = status;
		}

		public void Dispose()
		{
		}

		public void Close()
		{
		}
	}

	/// <summary>
	/// Groups nodes that share one TimelineHandle; each node attaches its connection to this
	/// handle.
	/// </summary>
	public class SheetBand : ObservableBase
	{
		internal readonly GraphSheet Sheet;
		public readonly TimelineManager.TimelineHandle handle;

		public GraphNode[] Nodes2 => _Nodes.ToArray();

		private readonly List<GraphNode> _Nodes = new List<GraphNode>();

		public SheetBand(GraphSheet sheet, TimelineManager.TimelineHandle handle)
		{
			Sheet = sheet;
			this.handle = handle;
		}

		/// <summary>
		/// After adding, the sheet recomputes its grapher and raises Nodes/HasNodes. Attaching the
		/// node's connection is left to the node itself.
		/// </summary>
		internal void AddNode(GraphNode node)
		{
			_Nodes.Add(node);
			OnPropertyChanged("Nodes");
			Sheet.UpdateGrapher(node);
			Sheet.NotifyNodesChanged();
		}

		/// <summary>
		/// Returns false when the node is not in this band, which lets GraphSheet.RemoveNode try
		/// the next band. Unlike DetachNode, it disposes the node, releasing its configurator and
		/// attachment.
		/// </summary>
		internal bool RemoveNode(GraphNode node)
		{
			if (!_Nodes.Remove(node))
				return false;
			node.Dispose();
			Sheet.UpdateGrapher(null);
			OnPropertyChanged("Nodes");
			Sheet.NotifyNodesChanged();
			return true;
		}

		/// <summary>
		/// Removes the node without disposing it, so MoveToAdjacentBand can re-add the same live
		/// node to another band.
		/// </summary>
		internal bool DetachNode(GraphNode node)
		{
			if (!_Nodes.Remove(node))
				return false;
			Sheet.UpdateGrapher(null);
			OnPropertyChanged("Nodes");
			Sheet.NotifyNodesChanged();
			return true;
		}
	}

	/// <summary>
	/// Wraps one GraphVariableNode. Bind creates a configurator from the factory, and
	/// UpdateConnection attaches that configurator's connection to the band's timeline handle.
	/// StateChanged events from the configurator loop back through OnStateChanged.
	/// </summary>
	public class GraphNode : ObservableBase, IDisposable
	{
		private readonly DebuggerExpressionGraph.GraphVariableNode _Variable;
		private SheetBand _Band;
		private IGrapher _Grapher;
		private IConnectionScope _ActiveConfigurator;
		private bool _HideFromGraph;
		private StatusReport _LastStatus;
		/// <summary>
		/// Live only while _Connection and the session are both non-null. _Connection remembers
		/// what was last attached so UpdateConnection can skip redundant work.
		/// </summary>
		private IDisposable _Attachment;
		private ConnectionInfo _Connection;
		/// <summary>
		/// Cache for Configurator. It is cleared whenever the active configurator changes.
		/// </summary>
		private object _LinkedConfigurator;

		private GraphSheet Sheet => _Band.Sheet;

		public DebuggerExpressionGraph.GraphVariableNode Variable => _Variable;

		public IGrapher Grapher
		{
			get => _Grapher;
			private set => _Grapher = value;
		}

		public IConnectionScope ActiveConfigurator
		{
			get => _ActiveConfigurator;
			// Both event handlers are removed from the old configurator before it is disposed, so
			// it cannot call back into this node afterwards. Setting null therefore disposes the
			// current configurator. The new configurator is initialized with the sheet's current
			// Style, which stays null until ApplyStyle runs.
			private set
			{
				if (_ActiveConfigurator == value)
					return;

				if (_ActiveConfigurator != null)
					_ActiveConfigurator.StateChanged -= OnStateChanged;
				IConfigurable oldSession = _ActiveConfigurator?.Session;
				if (oldSession != null)
					oldSession.ConfigurationChanged -= OnConfigurationChanged;

				_LinkedConfigurator = null;
				ActionDisposable.DisposeAndClear(ref _ActiveConfigurator);
				_ActiveConfigurator = value;

				if (_ActiveConfigurator != null)
					_ActiveConfigurator.StateChanged += OnStateChanged;
				IConfigurable newSession = _ActiveConfigurator?.Session;
				if (newSession != null)
					newSession.ConfigurationChanged += OnConfigurationChanged;

				_ActiveConfigurator?.Initialize(Sheet.Style);
				OnPropertyChanged("Configurator");
				UpdateStatus();
			}
		}

		public bool HideFromGraph
		{
			get => _HideFromGraph;
			set
			{
				if (_HideFromGraph == value)
					return;
				_HideFromGraph = value;
				OnPropertyChanged(nameof(HideFromGraph));
				// Hiding makes the wanted connection null, so the attachment is disposed; unhiding
				// attaches it again.
				UpdateConnection(false);
			}
		}

		/// <summary>
		/// Created on first read. When there is no session the null result is not cached, so the
		/// next read tries again.
		/// </summary>
		public object Configurator => _LinkedConfigurator ?? (_LinkedConfigurator = _ActiveConfigurator?.Session?.CreateLinkedConfigurator());

		public StatusReport Status => _ActiveConfigurator?.Options;

		private void UpdateStatus()
		{
			StatusReport status = Status;
			// Compares by message only, so a new StatusReport carrying the same message raises no
			// change.
			if (StatusReport.AreSameMessage(status, _LastStatus))
				return;
			_LastStatus = status;
			OnPropertyChanged(nameof(Status));
		}

		/// <summary>
		/// Copies the session's exported "Style" element into the variable so ExportGraphs persists
		/// it. A null export keeps the previous style.
		/// </summary>
		private void OnConfigurationChanged(object sender, EventArgs e)
		{
			XmlNode style = _ActiveConfigurator?.Session?.ExportConfiguration("Style");
			if (style != null)
				_Variable.Style = style;
		}

		public string EditableName
		{
			get => _Variable.Expression.Original;
			// Runs even when the value is unchanged. It replaces the expression and fully rebinds
			// with the sheet's current evaluator.
			set
			{
				_Variable.Expression = new LocalizedString(value);
				Bind(Sheet.Evaluator);
				OnPropertyChanged(nameof(EditableName));
			}
		}

		public bool EditOnLoad => !_Variable.Expression.IsSet;

		public GraphNode(SheetBand band, DebuggerExpressionGraph.GraphVariableNode variable, ConfiguratorFactory factory)
		{
			_Band = band;
			_Variable = variable;
			Bind(factory);
		}

		/// <summary>
		/// Always tears down attachment, connection and configurator first, so repeated calls start
		/// clean. A null factory leaves the node unbound, which is how Dispose works. An empty
		/// expression also yields no configurator. Factory exceptions become an ErrorConfigurator
		/// so the node still reports a status.
		/// </summary>
		public void Bind(ConfiguratorFactory factory)
		{
			ActionDisposable.DisposeAndClear(ref _Attachment);
			_Connection = null;
			ActiveConfigurator = null;
			if (factory == null)
				return;

			try
			{
				if (!string.IsNullOrEmpty(_Variable.Expression.Original))
				{
					// Sessions of the other nodes on the sheet are passed to the factory.
					// Excluding this node matters when rebinding a node already in its band.
					// During construction the node is not yet in the band anyway.
					IConfigurable[] otherConfigurables = DataExtensions.WhereNotNullArray(Sheet.Nodes.Where(n => n != this).Select(n => n.ActiveConfigurator?.Session));
					ActiveConfigurator = factory.CreateConfigurator(_Variable.Expression, _Variable.GrapherID, _Variable.Style, otherConfigurables);
				}
			}
			catch (Exception ex)
			{
				ActiveConfigurator = new ErrorConfigurator(new StatusReport(ex));
			}

			if (ActiveConfigurator != null)
				UpdateConnection(false);
		}

		/// <summary>
		/// First adopts a changed grapher from the configurator, recording its KindName in the
		/// variable; a null Status2 leaves the previous Grapher and GrapherID in place. It then
		/// reattaches when the wanted connection differs from the attached one, or when force is
		/// set. Example: hiding with a live connection gives a null target, so the attachment is
		/// disposed and nothing is attached.
		/// </summary>
		private void UpdateConnection(bool force = false)
		{
			IGrapher grapher = ActiveConfigurator?.Status2;
			if (grapher != null && grapher != Grapher)
			{
				_Variable.GrapherID = grapher.KindName;
				Grapher = grapher;
				Sheet.UpdateGrapher(this);
			}

			ConnectionInfo connection = _HideFromGraph ? null : ActiveConfigurator?.Connection;
			if (connection == _Connection && !force)
				return;

			ActionDisposable.DisposeAndClear(ref _Attachment);
			_Connection = connection;
			if (_Connection != null)
			{
				IConfigurable session = ActiveConfigurator.Session;
				if (session != null)
					_Attachment = _Band.handle.Attach(_Connection, session);
			}
		}

		private void OnStateChanged(object sender, ConfiguratorEventArgs e)
		{
			UpdateConnection(false);
			UpdateStatus();
		}

		public void Dispose()
		{
			Bind(null);
		}

		public void RemoveFromBand()
		{
			_Band.RemoveNode(this);
		}

		/// <summary>
		/// At either end, GetAdjacentBand inserts a new band. The attachment on the old handle is
		/// dropped and _Connection is cleared before moving, so UpdateConnection sees a change and
		/// attaches to the target's handle. Example: in a sheet with one band, moving forward
		/// creates band 1, moves the node there, and RemoveEmptyBands then deletes the emptied band
		/// 0.
		/// </summary>
		public void MoveToAdjacentBand(bool forward)
		{
			SheetBand target = Sheet.GetAdjacentBand(_Band, forward);
			if (target == _Band)
				return;

			ActionDisposable.DisposeAndClear(ref _Attachment);
			_Connection = null;
			_Band.DetachNode(this);
			_Band = target;
			target.AddNode(this);
			UpdateConnection(false);
			Sheet.RemoveEmptyBands();
		}
	}

	/// <summary>
	/// Named sheet with its own TimelineManager, where each band owns one handle of it.
	/// SheetTimeContext tracks the first available grapher for axis label formatting.
	/// </summary>
	public class GraphSheet : ObservableBase, INamedItem3
	{
		private readonly GraphSheetManager _Manager;
		private string _Name;
		private GraphStyle _Style;
		public readonly TimelineManager timeline;
		private readonly SheetTimeContext _TimeContext;

		public GraphStyle Style
		{
			get => _Style;
			private set => _Style = value;
		}

		public string Name
		{
			get => _Name;
			// Throws when another sheet already has the name, compared case-insensitively.
			// Changing only the case of this sheet's own name is allowed because the match is this
			// sheet. The equality check above is case-sensitive, so "a" to "A" still re-sorts.
			set
			{
				if (_Name == value)
					return;

				GraphSheet existing = _Manager.FindSheet(value);
				if (existing != null && existing != this)
					throw new InvalidOperationException("A preset named '" + value + "' already exists.");

				_Name = value;
				OnPropertyChanged(nameof(Name));
				_Manager.NormalizeSequence();
			}
		}

		public SheetBand[] Bands => _Bands.ToArray();

		public GraphNode[] Nodes => _Bands.SelectMany(b => b.Nodes2).ToArray();

		public bool HasNodes => _Bands.Any(b => b.Nodes2.Length != 0);

		internal ConfiguratorFactory Evaluator => _Manager._Evaluator;

		private readonly List<SheetBand> _Bands = new List<SheetBand>();

		public GraphSheet(GraphSheetManager manager, string name)
		{
			_Manager = manager;
			_Name = name;
			_TimeContext = new SheetTimeContext();
			timeline = new TimelineManager(_TimeContext, false);
		}

		public SheetBand AddBand()
		{
			TimelineManager.TimelineHandle handle = timeline.AddHandle();
			SheetBand band = new SheetBand(this, handle);
			_Bands.Add(band);
			return band;
		}

		/// <summary>
		/// The timeline handle is inserted at the matching position, so handle order mirrors band
		/// order. Example: index 1 with after set inserts at 2.
		/// </summary>
		public SheetBand InsertBand(SheetBand existingBand, bool after)
		{
			int index = _Bands.IndexOf(existingBand);
			if (index < 0)
				throw new ArgumentException("Existing band not found in sheet", nameof(existingBand));

			TimelineManager.TimelineHandle handle = timeline.InsertHandle(existingBand.handle, after);
			SheetBand band = new SheetBand(this, handle);
			_Bands.Insert(after ? index + 1 : index, band);
			return band;
		}

		/// <summary>
		/// Returns the same band when it is not on this sheet, which callers treat as "no move".
		/// Example: with 3 bands, moving forward from index 2 gives 3 ≥ 3, so a new band is
		/// inserted after it.
		/// </summary>
		internal SheetBand GetAdjacentBand(SheetBand band, bool forward)
		{
			int index = _Bands.IndexOf(band);
			if (index < 0)
				return band;

			int newIndex = forward ? index + 1 : index - 1;
			if (newIndex < 0)
				return InsertBand(band, false);
			if (newIndex >= _Bands.Count)
				return InsertBand(band, true);
			return _Bands[newIndex];
		}

		private SheetBand GetOrAddLastBand()
		{
			if (_Bands.Count == 0)
				return AddBand();
			return _Bands[_Bands.Count - 1];
		}

		/// <summary>
		/// Always appends to the last band and creates the first band on an empty sheet. The node
		/// binds before it is added, so its own session is not among the others passed to the
		/// factory.
		/// </summary>
		public void AddNode(LocalizedString expression, string grapherID)
		{
			var variable = new DebuggerExpressionGraph.GraphVariableNode { Expression = expression, GrapherID = grapherID };
			SheetBand band = GetOrAddLastBand();
			band.AddNode(new GraphNode(band, variable, _Manager._Evaluator));
		}

		public void RemoveNode(GraphNode node)
		{
			foreach (var band in _Bands)
			{
				if (band.RemoveNode(node))
					return;
			}
		}

		/// <summary>
		/// The stored style is also applied to configurators created later, through the
		/// ActiveConfigurator setter.
		/// </summary>
		public void ApplyStyle(GraphStyle style)
		{
			Style = style;
			foreach (var node in Nodes)
				node.ActiveConfigurator?.Initialize(style);
		}

		internal void NotifyNodesChanged()
		{
			OnPropertyChanged(nameof(Nodes));
			OnPropertyChanged(nameof(HasNodes));
		}

		/// <summary>
		/// The result depends only on the current nodes, not on the argument: it is the grapher of
		/// the first node, in band order, that has one, otherwise null.
		/// </summary>
		internal void UpdateGrapher(GraphNode node)
		{
			_TimeContext.Grapher = DataExtensions.EnsureNotNull(Nodes).Select(n => n.Grapher).FirstOrDefault(g => g != null);
		}

		/// <summary>
		/// Iterates backwards so RemoveAt does not shift indexes still to be visited. Each removed
		/// band's handle is also removed from the timeline.
		/// </summary>
		internal void RemoveEmptyBands()
		{
			for (int i = _Bands.Count - 1; i >= 0; i--)
			{
				if (_Bands[i].Nodes2.Length == 0)
				{
					timeline.RemoveHandle(_Bands[i].handle);
					_Bands.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Formats X-axis labels through the grapher's value-to-time conversion. Y labels, or
		/// values with no grapher or no conversion, return null.
		/// </summary>
		internal class SheetTimeContext : ObservableBase, ITimeFormatter, INotifyPropertyChanged
		{
			private IGrapher _Grapher;

			public string FormatTime(GridLabelFormattingRequest request)
			{
				if (request.IsY)
					return null;

				TimeSpan? time = Grapher?.ToTimeSpan(request.Value);
				if (!time.HasValue)
					return null;

				var span = time.Value;

				// Tenths of a second are shown only when the estimated grid step is under one
				// second in the grapher's scaled units. Example: 75.25 s gives "1:15.2" for a fine
				// step and "1:15" otherwise. Minutes are not wrapped into hours, so 61 minutes
				// shows as "61:…".
				if (request.EstimatedStep < SeriesSourceFactory.HistoricalScalarKind.ToScaledMs(TimeSpan.FromSeconds(1)))
					return $"{(int)span.TotalMinutes}:{span.Seconds:D2}.{span.Milliseconds / 100:D}";
				else
					return $"{(int)span.TotalMinutes}:{span.Seconds:D2}";
			}

			public bool IsTimeBased => _Grapher?.IsScalar ?? false;

			public IGrapher Grapher
			{
				get => _Grapher;
				set
				{
					if (_Grapher == value)
						return;
					_Grapher = value;
					// Only IsTimeBased is announced, since that is the property derived from the
					// grapher.
					OnPropertyChanged(nameof(IsTimeBased));
				}
			}
		}
	}

	/// <summary>
	/// Displays a single scope on its own timeline and time context, independent of any sheet. It
	/// attaches to the default handle once both connection and session exist, retrying on each
	/// StateChanged until that succeeds, and never reattaches afterwards.
	/// </summary>
	private class ConfiguratorBinding : IGraphBinding, IDisposable
	{
		private GraphSheet.SheetTimeContext _TimeContext;
		private IDisposable _Attachment;
		private readonly TimelineManager _Timeline;
		private readonly IConnectionScope _Configurator;
		private readonly GraphHost _Host;

		public TimelineManager Document => _Timeline;

		public IConnectionScope Configurator2 => _Configurator;

		public GraphHost OverlaysToCopy => _Host;

		public ConfiguratorBinding(GraphSheetManager manager, IConnectionScope configurator)
		{
			_TimeContext = new GraphSheet.SheetTimeContext();
			_Host = manager._Host;
			_Timeline = new TimelineManager(_TimeContext, true);
			_Configurator = configurator;
			configurator.StateChanged += OnStateChanged;
			TryAttach();
		}

		private void OnStateChanged(object sender, EventArgs e)
		{
			TryAttach();
		}

		private void TryAttach()
		{
			if (_Attachment != null)
				return;

			if (Configurator2?.Connection != null && Configurator2.Session != null)
			{
				_Attachment = Document.DefaultHandle.Attach(Configurator2.Connection, Configurator2.Session);
				_TimeContext.Grapher = Configurator2.Status2;
			}
		}

		/// <summary>
		/// Unsubscribes before disposing, so no StateChanged can re-attach during teardown. The
		/// binding owns and disposes the scope.
		/// </summary>
		public void Dispose()
		{
			if (Configurator2 != null)
				Configurator2.StateChanged -= OnStateChanged;
			_Attachment?.Dispose();
			Configurator2?.Dispose();
		}
	}
}
