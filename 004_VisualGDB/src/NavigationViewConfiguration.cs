/*
 * Wraps the groups and leaves of a semantic outline snapshot as display items, and exposes three
 * toggles that control how leaf text is built. Each toggle reads and writes a field of the
 * language settings, which come from the object passed to the constructor. Changing a toggle saves
 * the settings and makes every leaf from the most recent CreateScopeItems call raise a Text
 * change. Leaf text is never cached: each read goes back to GetLeafText with the current toggle
 * values.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using System.Windows;
using CppProjectEngine.Settings;
using System.Windows.Controls;
using CppProjectEngine.Interfaces;

class NavigationViewConfiguration:IViewConfiguration
{
	/// <summary>
	/// Source of LanguageSettings; every ViewFlag reads and writes through it on each access.
	/// </summary>
	readonly PathUtilities2 _systemMaster;
	readonly ViewFlag _templates;
	readonly ViewFlag _arguments;
	readonly ViewFlag _declaration;

	class LeafEntryItem:ObservableBase,ILeafItem
	{
		private readonly ISemanticOutline _Snapshot;

		public ISemanticOutline Snapshot
		{
			get
			{
				return _Snapshot;
			}
		}
		private NavigationInfo.NavigationNode.NavigationLeaf _leaf;
		private NavigationViewConfiguration _owner;
		public LeafEntryItem(NavigationInfo.NavigationNode.NavigationLeaf leaf, NavigationViewConfiguration owner,ISemanticOutline Snapshot)
		{
			this._leaf = leaf;
			this._owner = owner;
			_Snapshot = Snapshot;
		}

		public int? TargetByteOffset
		{
			get
			{
				return _leaf.Scope.StartOffset;
			}
		}



		public Enum Image
		{
			get
			{
				return SymbolTypeExtensions.ToSymbolType(_leaf.Scope.EntityKind);
			}
		}

		/// <summary>
		/// Computed on every read, so RaiseTextChanged is enough to make bindings pick up new
		/// toggle values.
		/// </summary>
		public string Text
		{
			get { return _owner.GetLeafText(_leaf); }
		}

		public object Tag
		{
			get
			{
				return _leaf;
			}
		}

		public void RaiseTextChanged()
		{
			OnPropertyChanged("Text");
		}
	}
	class ScopeGroupItem : ObservableBase, IScopeItem, ILeafItem
	{
		private readonly ISemanticOutline _Snapshot;

		public ISemanticOutline Snapshot
		{
			get
			{
				return _Snapshot;
			}
		}
		private NavigationInfo.NavigationNode.NavigationGroup _group;

		public ScopeGroupItem(NavigationInfo.NavigationNode.NavigationGroup group, NavigationViewConfiguration owner,ISemanticOutline Snapshot)
		{
			this._group = group;
			this._Snapshot = Snapshot;

			// Entries are wrapped once here and share this group's snapshot and owner.
			Leaves = group.Entries.ArraySelect(i => new LeafEntryItem(i, owner, Snapshot));
		}
		public ILeafItem[] Leaves { get; private set; }

		public Enum Image
		{
			get
			{
				// A global type-like group shows PowerState.Off instead of its symbol type.
				if (_group.IsGlobal && SymbolKindExtensions.IsTypeLike(_group.Kind))
					return PowerState.Off;
				return SymbolTypeExtensions.ToSymbolType(_group.Kind);
			}
		}

		public string Text
		{
			get { return _group.DisplayName; }
		}

		public object Tag
		{
			get
			{
				return _group;
			}
		}

		public int? TargetByteOffset
		{
			get
			{
				// Position and Length both zero is treated as having no target, so null is returned instead of
				// offset 0.
				if (_group.Position == 0 && _group.Length == 0)
					return null;
				return _group.Position;
			}
		}
	}

	/// <summary>
	/// Fixed text, image and tag, with no navigation target and no snapshot.
	/// </summary>
	public class StaticLeafItem:ObservableBase,ILeafItem
	{
		readonly Enum _image;

		public StaticLeafItem(string text, Enum image,object tag)
		{
			_text = text;
			_image = image;
			_tag = tag;

		}
		readonly object _tag;

		public Enum Image
		{
			get { return _image; }
		}

		readonly string _text;

		public string Text
		{
			get { return _text; }
		}

		public object Tag
		{
			get { return _tag; }
		}


		public int? TargetByteOffset
		{
			get { return null; }
		}

		public ISemanticOutline Snapshot
		{
			get { return null; }
		}
	}
	class ViewFlag:ObservableBase,IViewFlag
	{
		NavigationViewConfiguration _owner;
		readonly string _text;
		Func<CppLanguageServiceSettings, bool> _getter;
		Action<CppLanguageServiceSettings, bool> _store;

		public string Text
		{
			get
			{
				return _text;
			}
		}


		/// <summary>
		/// The value lives only in the settings object, not in this flag.
		/// </summary>
		public bool IsChecked
		{
			get
			{
				return _getter(_owner.LanguageSettings);
			}
			set
			{
				// The value is stored before Refresh so that GetLeafText already sees it when
				// leaves re-read their text.
				_store(_owner.LanguageSettings, value);
				_owner.LanguageSettings.Save();
				OnPropertyChanged("IsChecked");
				_owner.Refresh(this);
			}
		}



		public ViewFlag(NavigationViewConfiguration owner, string Text, Func<CppLanguageServiceSettings, bool> Getter, Action<CppLanguageServiceSettings, bool> Store)
		{
			_owner = owner;
			_text = Text;
			_getter = Getter;
			_store = Store;
		}
	}
	readonly IViewFlag[] flags;
	public IViewFlag[] LeafFlags
	{
		get { return flags; }
	}

	public NavigationViewConfiguration(PathUtilities2 Owner)
	{
		_systemMaster = Owner;
		_templates = new ViewFlag(this, "templates",
			js => js.NavigationBar.ShowTemplateArguments, (js, value) => js.NavigationBar.ShowTemplateArguments = value);
		_arguments = new ViewFlag(this, "arguments",
			js => js.NavigationBar.ShowFunctionArguments, (js,value) => js.NavigationBar.ShowFunctionArguments = value );
		_declaration = new ViewFlag(this, "as declared",
			js => js.NavigationBar.ShowNavigationBarItemsAsDeclared, (js, value) => js.NavigationBar.ShowNavigationBarItemsAsDeclared = value);
		// LeafFlags exposes the flags in this order, which differs from the order they are
		// constructed in.
		IViewFlag[] values = new ViewFlag[] { _arguments, _templates, _declaration };
		flags = values;
	}

	private void Refresh(ViewFlag viewFlag)
	{
		// Only items from the last CreateScopeItems call are notified; items built earlier keep
		// their stale text.
		foreach (ScopeGroupItem item in _templateScopes.EnsureNotNull())
		{
			foreach (LeafEntryItem i in item.Leaves.EnsureNotNull().OfType<LeafEntryItem>())
			{
				i.RaiseTextChanged();
			}
		}
	}

	/// <summary>
	/// Kept so that a flag change can notify leaves that were already created.
	/// </summary>
	ScopeGroupItem[] _templateScopes;

	#region IViewConfiguration Members

	public CppLanguageServiceSettings LanguageSettings
	{
		get { return _systemMaster.Settings; }
	}

	public IScopeItem[] CreateScopeItems(ISemanticOutline snapshot)
	{
		// Each call replaces the cached array; a null snapshot or Navigation makes both the result
		// and the cache null.
		return _templateScopes = snapshot?.Navigation?.Groups.ArraySelect(i => new ScopeGroupItem(i, this, snapshot));
	}

	/// <summary>
	/// Returns the text that should be displayed based on the provided options.
	/// </summary>
	public string GetLeafText(NavigationInfo.NavigationNode.NavigationLeaf node)
	{

		// With "as declared" on, a non-null label wins and the other two toggles have no effect.
		if (this._declaration.IsChecked && node.Label != null)
			return node.Label;

		// For example, a declaration with templates off and arguments on gives f|h|i.
		MemberFlags localOptions = MemberFlags.f;

		if (node.IsDeclaration)
			localOptions |= MemberFlags.h;

		if (!this._templates.IsChecked)
			localOptions |= MemberFlags.i;

		if (!this._arguments.IsChecked)
			localOptions |= MemberFlags.d;

		return node.Symbol.b(localOptions);
	}

	#endregion
}
