/*
 * Models one entry in a workspace's auxiliary scope list: a persisted scope that may or may not be
 * resolved to an outline node. The base class owns the quoting mode, and setting it raises
 * property changes, runs the subclass hook and restarts analysis on the shared workspace. The
 * nested persistent item wraps a PersistentScope. It takes its display name, icon and navigation
 * from the resolved node when there is one, and writes the current mode back when a scope is
 * computed for persistence.
 */
using GardaTec;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

namespace ObroVex.GUI.Models
{
	public abstract class AuxiliaryScopeItem : ObservableBase
	{
		public abstract GeneralizedSymbolType Icon { get; }
		public abstract string Name { get; }
		public readonly int AddedAtStep;

		public class PersistentScopeItem : AuxiliaryScopeItem
		{
			RootedSemanticOutlineNode _resolved;

			/// <summary>
			/// Null while the scope is unresolved; Icon and GoTo then fall back to file-level
			/// behavior.
			/// </summary>
			public RootedSemanticOutlineNode RootNode { get { return _resolved; } private set { _resolved = value; } }
			PersistentScope _scope;
			public DocumentPath FilePath { get { return _scope.FilePath; } }
			public bool IsEntireFile { get { return _scope.IsEntireFile; } }
			public VisitableNodeReference Node { get { return _scope.Node; } }

			public PersistentScopeOrigin Origin { get { return _scope.Origin; } }

			public override bool IsDeterministicReference { get { return _scope.Origin is PersistentScopeOrigin.DeterministicReference; } }

			public PersistentScopeItem(Workspace2 model, PersistentScope scope, RootedSemanticOutlineNode resolved = null)
				: base(model, scope.AddedAtStep, scope.Mode)
			{
				this._scope = scope;
				this.RootNode = resolved;
			}
			public override string ToString()
			{
				string Result = Name;
				if (Origin != null)
					Result += " [" + Origin.GetType().Name + "]";
				return Result;
			}

			/// <summary>
			/// With a resolved node the file opens at its primary line and character offset;
			/// without one it opens the file only if the path is valid, and otherwise does nothing.
			/// </summary>
			public override void GoTo(IGenericIDEWithGUI uIHelper)
			{
				if(RootNode != null)
				{
					SourceCoordinates preferredNavigationLocation = RootNode.PrimaryLocation;
					uIHelper.OpenFile(FilePath, preferredNavigationLocation.Line, preferredNavigationLocation.CharOffset);
				}
				else if(FilePath.IsValid)
					uIHelper.OpenFile(FilePath);
			}

			public override ScopeConfigurator Configurator { get { return new ItemConfigurator(this); } }
			public override string Name { get { return _scope.Node.PrimaryName ?? _scope.FilePath.FileName; } }
			public DiscoveredSymbol Key { get { return _scope.ComputeKey(); } }

			public override GeneralizedSymbolType Icon
			{
				get
				{
					if(_scope.IsEntireFile)
						return GeneralizedSymbolType.TextFile;
					return RootNode?.Icon ?? GeneralizedSymbolType.Unknown;
				}
			}

			/// <summary>
			/// Full mode yields IsReadOnly false; any other mode yields true.
			/// </summary>
			public override PersistentScope ComputePersistentScope()
			{
				PersistentScope ps = _scope;
				ps.Mode = QuotingMode;
				ps.IsReadOnly = !(QuotingMode is ReferencedNodeQuotingMode.Full);
				return ps;
			}

			/// <summary>
			/// A mode change clears a DeterministicReference origin, so IsDeterministicReference
			/// turns false, and then the workspace is told that the scope was modified.
			/// </summary>
			protected override void OnModeChanged()
			{
				base.OnModeChanged();
				if(Origin is PersistentScopeOrigin.DeterministicReference)
				{
					this._scope.Origin = null;
					OnPropertyChanged("IsDeterministicReference");
				}
				Model.NotifyScopeChanged(this, ScopeChangeKind.Modified);
				Model.RunAnalysis(false, null, null);
			}

			/// <summary>
			/// Notifies only when the resolved state flips: losing a node reports FallbackSelected,
			/// gaining one reports FallbackDeclined, and Icon is refreshed because it reads
			/// RootNode.
			/// </summary>
			internal void SetRootNode(RootedSemanticOutlineNode newResolved)
			{
				bool WasResolved = RootNode != null;
				RootNode = newResolved;
				if(WasResolved != (newResolved != null))
				{
					Model.NotifyScopeChanged(this, WasResolved ? ScopeChangeKind.FallbackSelected : ScopeChangeKind.FallbackDeclined);
					OnPropertyChanged(nameof(Icon));
				}
			}
		}

		public virtual bool IsActive
		{
			get { return _isActive; }
			set
			{
				_isActive = value;
			}
		}

		bool _isActive;

		public bool CanConfigure
		{
			get { return _canConfigure; }
			protected set
			{
				_canConfigure = value;
			}
		}

		bool _canConfigure = true;

		/// <summary>
		/// Full mode shows Edit; every other mode shows Glasses.
		/// </summary>
		public CommonVectorGlyph ModeGlyph
		{
			get
			{
				if(QuotingMode is ReferencedNodeQuotingMode.Full)
					return CommonVectorGlyph.Edit;
				else
					return CommonVectorGlyph.Glasses;
			}
		}

		public override string ToString()
		{
			return Name;
		}

		public void NotifyEditableChanged()
		{
			OnPropertyChanged("IsEditable");
		}

		public AIChatView ScopeContext { get { return Model.context; } }

		Workspace2 Model;

		protected AuxiliaryScopeItem(Workspace2 model, int stepIndex, ReferencedNodeQuotingMode mode)
		{
			this.Model = model;
			this.AddedAtStep = stepIndex;
			this._mode = mode;
		}

		/// <summary>
		/// True whenever the chat context does not report this item's step as excluded.
		/// </summary>
		public bool IsOrphaned { get { return !ScopeContext.IsStepExcluded(AddedAtStep); } }

		public virtual bool IsDeterministicReference { get { return false; } }
		public virtual ScopeConfigurator Configurator { get { return null; } }
		public ReferencedNodeQuotingMode QuotingMode
		{
			get { return _mode; }
			set
			{
				_mode = value;
				OnPropertyChanged("Mode");
				OnPropertyChanged("ModeGlyph");
				OnModeChanged();
				Model.RunAnalysis(false, null, null);
			}
		}

		/// <summary>
		/// The constructor always overwrites this initial Full mode.
		/// </summary>
		ReferencedNodeQuotingMode _mode = new ReferencedNodeQuotingMode.Full();
		protected virtual void OnModeChanged()
		{
		}

		public abstract PersistentScope ComputePersistentScope();
		public abstract void GoTo(IGenericIDEWithGUI uIHelper);
	}
}
