using System;

namespace GardaTec.Debugging.Tracing.ToolWindows.Models
{
	/// <summary>
	/// A row of the tracepoint list: a tracepoint or a folder of them, owned by the collection that
	/// built it. Its check box shows whether it is enabled; a folder keeps its expanded state
	/// under its PersistentID across rebuilds (the collection's NodeExpansionManager).
	/// </summary>
	public abstract class TracepointNodeBase : TreeNodeBase3<TracepointNodeBase>, ITreeNode, IDisposable
	{
		protected readonly CodedTracepointNodeCollection _Collection;

		protected TracepointNodeBase(CodedTracepointNodeCollection collection, TracepointNodeBase parentNode)
		{
			_Collection = collection;
			ParentNode = parentNode;
		}

		public TracepointNodeBase ParentNode { get; }

		public new IObservableList<TracepointNodeBase> Children => base.Children;

		/// <summary>
		/// Null for a folder whose tracepoints are partly enabled.
		/// </summary>
		public abstract bool? IsChecked { get; set; }

		public abstract TracepointLevelWrapper Level { get; set; }

		/// <summary>
		/// Set while the node is marked to be moved (X), until it is moved into another folder (V).
		/// </summary>
		public bool IsFlaggedForMove
		{
			get => _IsFlaggedForMove;
			set
			{
				if (_IsFlaggedForMove == value)
					return;
				_IsFlaggedForMove = value;
				OnPropertyChanged(nameof(IsFlaggedForMove));
			}
		}
		bool _IsFlaggedForMove;

		/// <summary>
		/// The check state of this node changed: the folders above it recompute theirs.
		/// </summary>
		public virtual void InvalidateIsChecked()
		{
			ParentNode?.InvalidateIsChecked();
		}

		public virtual string PersistentID => null;
		public virtual bool IsDefaultExpanded => true;
		public ExpandableNode ParentExpandableNode => ParentNode;

		public event ArgsEventHandler<ITreeNode, EventArgs> NodeExpandedChangedByUser;

		public override void SetIsExpandedFromGUIThread(bool value, ItemState modificationType)
		{
			bool changed = IsExpanded != value;
			base.SetIsExpandedFromGUIThread(value, modificationType);
			if (changed && modificationType == ItemState.UserAction)
				NodeExpandedChangedByUser?.Invoke(this, EventArgs.Empty);
		}

		public virtual void Dispose()
		{
			foreach (var child in EnumerateChildren() ?? new TracepointNodeBase[0])
				child.Dispose();
		}
	}
}
