using System;
using System.Collections.Generic;
using System.Linq;

namespace GardaTec.Settings
{
	/// <summary>
	/// The settings of one property page as a tree: categories holding single-property nodes. A
	/// property node keeps an edited value apart from the stored one until the sheet is committed.
	/// </summary>
	public abstract class ObservablePropertySheet
	{
		NodeBase[] _Nodes = new NodeBase[0];

		/// <summary>
		/// The top-level nodes, as ObservablePropertyTreeBuilder.Complete returns them.
		/// </summary>
		public NodeBase[] Nodes
		{
			get => _Nodes;
			protected set => _Nodes = value ?? new NodeBase[0];
		}

		/// <summary>
		/// Raised after the value of any property node changes and after a commit.
		/// </summary>
		public event Action Changed;

		public IEnumerable<SinglePropertyNodeBase> AllPropertyNodes => Enumerate(_Nodes);

		static IEnumerable<SinglePropertyNodeBase> Enumerate(IEnumerable<NodeBase> nodes)
		{
			foreach (var node in nodes)
			{
				if (node is SinglePropertyNodeBase property)
					yield return property;
				else if (node is CategoryNode category)
					foreach (var child in Enumerate(category.Nodes))
						yield return child;
			}
		}

		public bool IsDirty => AllPropertyNodes.Any(n => n.IsDirty);

		/// <summary>
		/// Writes every edited value back to its store.
		/// </summary>
		public void Commit()
		{
			foreach (var node in AllPropertyNodes.ToArray())
				node.Commit();
			Changed?.Invoke();
		}

		internal void OnNodeValueChanged() => Changed?.Invoke();

		public abstract class NodeBase : HighlightableTreeNode<NodeBase, CacheScope>
		{
			protected NodeBase(string name) : base(CacheScope.Highlight, name)
			{
			}
		}

		public class CategoryNode : NodeBase
		{
			public CategoryNode(string name) : base(name)
			{
			}

			public IObservableList<NodeBase> Nodes => Children;
		}

		public abstract class SinglePropertyNodeBase : NodeBase
		{
			public readonly ObservablePropertySheet Sheet;
			public readonly string UniqueID;
			public readonly string Description;

			/// <summary>
			/// The node is shown under its title; the ID names the setting it edits.
			/// </summary>
			protected SinglePropertyNodeBase(ObservablePropertySheet sheet, string uniqueID, string title, string description) : base(title)
			{
				Sheet = sheet;
				UniqueID = uniqueID;
				Description = description;
			}

			public virtual bool IsReadOnly => false;

			public abstract bool IsDirty { get; }

			public abstract void Commit();
		}

		/// <summary>
		/// A property whose value is read from and written to StoredValue. Edits stay in the node
		/// until Commit; the node counts as changed only while IsSameValue(stored, edited) is false.
		/// </summary>
		public abstract class SinglePropertyNode<T> : SinglePropertyNodeBase
		{
			T _EditedValue;
			bool _HasEditedValue;

			protected SinglePropertyNode(ObservablePropertySheet sheet, string uniqueID, string title, string description) : base(sheet, uniqueID, title, description)
			{
			}

			protected abstract T StoredValue { get; set; }

			protected virtual bool IsSameValue(T a, T b) => EqualityComparer<T>.Default.Equals(a, b);

			public virtual T Value
			{
				get => _HasEditedValue ? _EditedValue : StoredValue;
				set
				{
					_EditedValue = value;
					_HasEditedValue = true;
					OnPropertyChanged(nameof(Value));
					OnPropertyChanged(nameof(IsDirty));
					Sheet?.OnNodeValueChanged();
				}
			}

			public override bool IsDirty => _HasEditedValue && !IsSameValue(StoredValue, _EditedValue);

			public override void Commit()
			{
				if (!_HasEditedValue)
					return;
				if (!IsSameValue(StoredValue, _EditedValue))
					StoredValue = _EditedValue;
				_HasEditedValue = false;
				_EditedValue = default(T);
				OnPropertyChanged(nameof(Value));
				OnPropertyChanged(nameof(IsDirty));
			}
		}
	}
}
