/*
 * Base for settings documents that show a property page collection in an OuterSettingsTreeEditor
 * and remember the selected page under a key. SetCollection loads the pages and reselects the page
 * stored under _PreferencesKey, or falls back to the first page that has top-level property nodes.
 * The current page path is written back when the preferences container reports a change, and again
 * on Dispose. Save commits the collection. IsUnsavedChanged is raised on save, on load and
 * whenever the collection's dirty flag changes. SelectedPreferencesPageCollection is the
 * serializable store: it exposes its entries as an array built over an XML-ignored dictionary
 * keyed by entry key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ZalmeZa.Tools;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;

namespace GardaTec.Settings
{
	/// <summary>
	/// Base class for settings editors.
	/// </summary>
	abstract public class ObservablePropertiesDocument : LanguageServiceBase, IBuildable, ILineProvider, IDisposable
	{
		readonly IEntityContainer<SelectedPreferencesPageCollection> _PreferencesHandle;

		protected ObservablePropertiesDocument(ServiceContainer node, IEntityContainer<SelectedPreferencesPageCollection> preferencesChunkHandle) : base(node)
		{
			_PreferencesHandle = preferencesChunkHandle;
			if (_PreferencesHandle != null && _PreferencesKey != null)
			{
				_PreferencesHandle.ItemChanged += _PreferencesHandle_SavingPreferences;
			}
		}

		protected string _PreferencesKey;
		private void _PreferencesHandle_SavingPreferences(IEntityContainer<SelectedPreferencesPageCollection> sender, ValueEventArgs<SelectedPreferencesPageCollection> e)
		{
			SavePreferencesIfNeeded();
		}

		private void SavePreferencesIfNeeded()
		{
			// The path is null when no page is selected, and that null is stored as is.
			var path = _WrapperControl.Model.PageTree.SelectedNode?.RecomputePath();
			var selector = _PreferencesHandle?.Item?.Dictionary;

			// Nothing is recorded without a preferences item or a key.
			if (selector != null && _PreferencesKey != null)
				selector[_PreferencesKey] = new SelectedPreferencesPageCollection.Entry
				{
					Key = _PreferencesKey,
					PagePath = path
				};
		}

		public override void Dispose()
		{
			// Saves before unsubscribing so the final selected page is kept.
			SavePreferencesIfNeeded();
			if (_PreferencesHandle != null)
				_PreferencesHandle.ItemChanged -= _PreferencesHandle_SavingPreferences;
			base.Dispose();
		}

		public void OnFocusStateChanged(FocusState focusState)
		{
		}

		public virtual void Save()
		{
			_WrapperControl.Model.Collection?.Commit();
			IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// False when no collection has been set.
		/// </summary>
		public bool IsUnsaved => _WrapperControl.Model.Collection?.IsDirty == true;

		public virtual string Title => "Settings";

		protected readonly OuterSettingsTreeEditor _WrapperControl = new OuterSettingsTreeEditor();

		public object EmbeddedPresenter => _WrapperControl;

		public event SenderEventHandler2<IBuildable> IsUnsavedChanged;

		protected void SetCollection(ObservablePropertyPageCollection collection)
		{
			_WrapperControl.Model.Collection = collection;
			ObservablePropertyPageCollection.PageNode page = null;
			if (_PreferencesKey != null)
			{
				page = _WrapperControl.Model.Collection.TryLocatePageByPath(
					_PreferencesHandle.Item?.Dictionary?.GetOrDefault(_PreferencesKey).PagePath);
			}
			// Falls back when there is no key or the stored path no longer resolves to a page.
			if (page != null)
				_WrapperControl.Model.PageTree.SelectedNode = page;
			else
				_WrapperControl.Model.PageTree.SelectedNode = _WrapperControl.Model.PageTree.Nodes.FirstOrDefault(n => n.TopLevelPropertyNodes != null);
			// Every call adds another handler to the new collection.
			_WrapperControl.Model.Collection.IsDirtyChanged += () => IsUnsavedChanged?.Invoke(this, System.EventArgs.Empty);
			IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public class SelectedPreferencesPageCollection
	{
		public struct Entry
		{
			public string Key;
			public string[] PagePath;
		}

		public Entry[] Entries
		{
			get { return Dictionary.Values.Select(e => e).ToArray(); }
			// A null array is treated as empty, and the dictionary is rebuilt keyed by each
			// entry's Key.
			set { Dictionary = value.EnsureNotNull().ToOverridingDictionary(e => e.Key); }
		}

		[XmlIgnore]
		internal Dictionary<string, Entry> Dictionary = new Dictionary<string, Entry>();

	}
}
