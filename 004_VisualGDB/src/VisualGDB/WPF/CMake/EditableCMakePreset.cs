/*
 * Wraps one loaded CMake preset so a WPF editor can show and change it, writing edits back into
 * the preset's direct property values and marking its file dirty. The entry list is built lazily
 * from the group's schema category and the preset's effective properties. Each schema field
 * becomes a NormalEntry with a typed data model that the UI binds to. A cache-variable list field
 * also yields DerivedEntry rows, each editing one KEY=value line of that list, and leftover
 * properties get generic entries. ParentPresetSelector turns parent choices into
 * UpdateInheritedPresets calls, which rebuild all entries. A rename stays pending until
 * CommitRename checks it and rewires references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.CMakeClient;
using LoadedPreset = VisualGDB.CMakeClient.CMakePresetCollection.LoadedPreset;
using MeldeTia.Tools;
using ZalmeZa.FileFormats;

namespace VisualGDB.WPF.CMake
{
	/// <summary>
	/// Caches its entry list and parent selector; RebuildProperties discards both so they are
	/// rebuilt from the preset's current effective properties.
	/// </summary>
	public class EditableCMakePreset : ObservableBase
	{
		private readonly CMakePresetGroup _CMakePresetGroup;
		public readonly LoadedPreset Preset;

		public CMakePresetReference UserFriendlyReference => Preset.ComputeUserFriendlyReference();
		public bool IsHidden => Preset.IsHidden;
		/// <summary>
		/// Two rows when the preset has no user-friendly reference, one row otherwise.
		/// </summary>
		public int RowSpan => UserFriendlyReference == null ? 2 : 1;

		/// <summary>
		/// Set in the NormalEntry constructor: Inherited when another preset supplies the value,
		/// Overridden when this preset's own value replaces a parent value, NotPresentInParent
		/// otherwise.
		/// </summary>
		public enum EntryEditability
		{ 
			NotPresentInParent,
			Inherited,
			Overridden
		}

		public abstract class EntryBase : ObservableBase
		{
			protected EntryBase(EditableCMakePreset preset, CMakePresetSchema.PresetEntry innerEntry, LoadedPreset.Property property)
			{
				Preset = preset;
				InnerEntry = innerEntry;
				Property = property;
			}

			public abstract EntryEditability Editability { get; }
			public EditableCMakePreset Preset { get; }
			public string Name => InnerEntry.Name;
			public string Label => Name + ":";
			public CMakePresetSchema.PresetEntry InnerEntry { get; }
			public LoadedPreset.Property Property { get; }
			public abstract string StringValue { get; set; }
			public abstract void CloneInheritedValue();
			public abstract void RestoreInheritedValue();
			/// <summary>
			/// Depends on the preset's hidden flag, which is why a change to the "hidden" key
			/// re-raises Error on every entry.
			/// </summary>
			public string Error => InnerEntry.IsMandatory && !Preset.IsHidden && string.IsNullOrEmpty(StringValue) ? "Please provide a value for this field or mark the preset as hidden" : null;
			public string[] Suggestions => (InnerEntry as CMakePresetSchema.PresetEntry.String)?.Suggestions;
			public void RaiseErrorChangedEvent()
			{
				OnPropertyChanged(nameof(Error));
			}
			public abstract ICMakePresetEntryDataModel DataModel { get; }
		}

		/// <summary>
		/// Binds one schema key to the preset's JSON value; its data models edit _CurrentValue in
		/// place and route every change through OnValueChanged.
		/// </summary>
		private class NormalEntry : EntryBase
		{
			/// <summary>
			/// The JSON object the editors read and mutate. It is null when the key has no value,
			/// and data models attach a fresh object before their first write.
			/// </summary>
			internal JSONObject _CurrentValue;
			EntryEditability _Editability;
			/// <summary>
			/// Non-string values found in the dictionary while the KEY=value list was built. The
			/// list setter re-adds them, so editing the text list does not drop them.
			/// </summary>
			private Dictionary<string, JSONObject> _RejectedListValues;
			/// <summary>
			/// Cached result of KeyValueListValue; OnValueChanged clears it.
			/// </summary>
			string[] _KeyValueList;

			public NormalEntry(EditableCMakePreset editableCMakePreset, CMakePresetSchema.PresetEntry e, LoadedPreset.Property property)
				: base(editableCMakePreset, e, property)
			{
				_CurrentValue = property?.Value;
				// Checked in order: a value from another preset wins over an override of a parent
				// value.
				if (property?.OriginatingPreset != null && property.OriginatingPreset != editableCMakePreset.Preset)
					_Editability = EntryEditability.Inherited;
				else if (property?.OverriddenProperty != null)
					_Editability = EntryEditability.Overridden;
				else
					_Editability = EntryEditability.NotPresentInParent;

				// Schema kinds not listed here leave DataModel null, so callers use
				// null-conditional access on it.
				if (e is CMakePresetSchema.PresetEntry.String se)
				{
					if (se.Suggestions == null)
						DataModel = new StringDataModel(this);
					else
						DataModel = new StringWithSuggestionsDataModel(this);
				}
				else if (e is CMakePresetSchema.PresetEntry.Int)
					DataModel = new IntDataModel(this);
				else if (e is CMakePresetSchema.PresetEntry.Boolean)
					DataModel = new BoolDataModel(this);
				else if (e is CMakePresetSchema.PresetEntry.Dictionary)
					DataModel = new DictionaryDataModel(this);
				else if (e is CMakePresetSchema.PresetEntry.PresetReference)
					DataModel = new PresetReferenceDataModel(this);
			}

			public override ICMakePresetEntryDataModel DataModel { get; }

			#region Propagation

			/// <summary>
			/// Gives this preset its own shallow copy of the shown value, so later edits go into
			/// this preset rather than the inherited object. Throws when there is no value to copy.
			/// </summary>
			public override void CloneInheritedValue()
			{
				if (_CurrentValue == null)
					throw new Exception("Property value not set");

				AttachValue(_CurrentValue.ShallowClone());
				_Editability = EntryEditability.Overridden;
				OnPropertyChanged(nameof(Editability));
			}

			public override void RestoreInheritedValue()
			{
				// For a value from another preset, shows a clone of that value again. For a value
				// this preset defines itself, falls back to the parent value it overrode, and
				// throws if there is none. In both cases the direct value is then removed.
				if (Property?.OriginatingPreset != Preset.Preset && Property?.OriginatingPreset != null)
					_CurrentValue = Property?.Value?.ShallowClone();
				else
				{
					_CurrentValue = Property?.OverriddenProperty?.Value ?? throw new Exception("Could not locate overridden property");
				}

				Preset.Preset.RemoveDirectPropertyValue(InnerEntry.Key);
				OnValueChanged();
				_Editability = EntryEditability.Inherited;
				OnPropertyChanged(nameof(Editability));
			}

			/// <summary>
			/// Single fan-out point after any value change: drops the cached list and notifies
			/// StringValue, KeyValueListValue, Error and the data model.
			/// </summary>
			private void OnValueChanged()
			{
				_KeyValueList = null;
				OnPropertyChanged(nameof(StringValue));
				OnPropertyChanged(nameof(KeyValueListValue));
				RaiseErrorChangedEvent();
				DataModel?.OnDataChanged();

				// The hidden flag decides whether mandatory fields report errors, so every entry's
				// Error must be refreshed.
				if (InnerEntry.Key == "hidden")
				{
					foreach (var e in Preset.Entries)
						e.RaiseErrorChangedEvent();

					Preset.OnPropertyChanged(nameof(Preset.IsHidden));
				}
			}

			#endregion Propagation

			public override EntryEditability Editability => _Editability;

			/// <summary>
			/// Sets both the local copy and the preset's direct value, so the next in-place
			/// mutation is saved with this preset.
			/// </summary>
			private void AttachValue(JSONObject value)
			{
				_CurrentValue = value;
				Preset.Preset.SetDirectPropertyValue(InnerEntry.Key, value);
			}

			#region StringValue

			private IStringEntryDataModel StringValueDataModel => DataModel as IStringEntryDataModel;

			public override string StringValue
			{
				get
				{
					// Falls back to the data model when the current value is not a JSON string.
					return (_CurrentValue as JSONObject.String)?.Value ?? StringValueDataModel?.StringValue;
				}
				set
				{
					// Ignored when the data model is not a string model, such as the int, bool and
					// dictionary models.
					if (StringValueDataModel != null)
						StringValueDataModel.StringValue = value;
				}
			}

			#endregion StringValue

			#region String list values

			internal string[] KeyValueListValue
			{
				get
				{
					// Example: {"A":"1","B":true} yields ["A=1"], and B is set aside in
					// _RejectedListValues.
					if (_KeyValueList == null)
					{
						var result = new List<string>();
						foreach (var kv in ((_CurrentValue as JSONObject.Dictionary)?.Contents).EnsureNotNull())
						{
							if (kv.Value is JSONObject.String str)
								result.Add(kv.Key + "=" + str.Value);
							else
							{
								if (_RejectedListValues == null)
									_RejectedListValues = new Dictionary<string, JSONObject>();
								_RejectedListValues[kv.Key] = kv.Value;
							}
						}
						_KeyValueList = result.ToArray();
					}
					return _KeyValueList;
				}
				set
				{
					// Creates an empty dictionary when no value exists. A current value that is
					// not a dictionary is left untouched.
					if (_CurrentValue == null)
						AttachValue(new JSONObject.Dictionary());
					if (_CurrentValue is JSONObject.Dictionary d)
					{
						// Rebuilds the contents from scratch: first the set-aside non-string
						// values, then each parsed line. For a repeated key, the later line wins.
						d.Contents.Clear();
						foreach (var kv in _RejectedListValues ?? new Dictionary<string, JSONObject>())
							d.Contents[kv.Key] = kv.Value;

						foreach (var e in value ?? new string[0])
						{
							var pair = KeyValueSplitter.SplitAtNearestSeparator(e, '=', null, null);
							// Lines whose split yields no value part are dropped.
							if (pair.Value != null)
							{
								d.Contents[pair.Key] = new JSONObject.String { Value = pair.Value };
							}
						}
						Preset.Preset.ContainingFile.MarkDirty();
						OnValueChanged();
					}
				}
			}

			#endregion String list values

			/// <summary>
			/// Offers presets of the referenced kind, Configure by default. The current value is
			/// appended when it names no existing preset, so it stays selectable.
			/// </summary>
			internal string[] ReferencedPresetNames
			{
				get
				{
					var collection = Preset._CMakePresetGroup.Collection;
					string[] existingPresets = collection.GetPresetsOfKind((InnerEntry as CMakePresetSchema.PresetEntry.PresetReference)?.Kind ?? CMakePresetKind.Configure).EnsureNotNull().ArraySelect(p => p.Name);
					var current = StringValue;
					if (current != null && !existingPresets.Contains(current))
						existingPresets = existingPresets.AppendSlow(current).ToArray();
					return existingPresets;
				}
			}

			public override string ToString()
			{
				return Name;
			}

			/// <summary>
			/// Backs plain string fields. An empty or null value removes the key from the preset
			/// instead of storing an empty string.
			/// </summary>
			private class StringDataModel : ObservableBase, IStringEntryDataModel
			{
				protected readonly NormalEntry _Entry;

				public virtual void OnDataChanged()
				{
					OnPropertyChanged(nameof(StringValue));
				}

				public StringDataModel(NormalEntry entry)
				{
					_Entry = entry;
				}

				public virtual string StringValue
				{
					get
					{
						return (_Entry._CurrentValue as JSONObject.String)?.Value;
					}
					set
					{
						if (_Entry._CurrentValue == null)
							_Entry.AttachValue(new JSONObject.String());
						// Runs after a value may have just been attached, so clearing always
						// removes the direct value and nulls the local copy.
						if (string.IsNullOrEmpty(value))
						{
							_Entry.Preset.Preset.RemoveDirectPropertyValue(_Entry.InnerEntry.Key);
							_Entry._CurrentValue = null;
						}
						else if (_Entry._CurrentValue is JSONObject.String s)
						{
							s.Value = value;
							_Entry.Preset.Preset.ContainingFile.MarkDirty();
						}
						_Entry.OnValueChanged();
					}
				}
			}

			private class StringWithSuggestionsDataModel : StringDataModel, IStringWithSuggestionsEntryDataModel
			{
				public StringWithSuggestionsDataModel(NormalEntry entry) : base(entry)
				{
				}

				public string[] Suggestions => (_Entry.InnerEntry as CMakePresetSchema.PresetEntry.String)?.Suggestions; 
			}

			/// <summary>
			/// Exposes the integer as text so the UI can bind a text box; the getter shows "" when
			/// no integer is set.
			/// </summary>
			private class IntDataModel : ObservableBase, IIntEntryDataModel
			{
				private readonly NormalEntry _Entry;
				public virtual void OnDataChanged()
				{
					OnPropertyChanged(nameof(IntValue));
				}

				public IntDataModel(NormalEntry entry)
				{
					_Entry = entry;
				}

				public virtual string IntValue
				{
					get
					{
						return (_Entry._CurrentValue as JSONObject.Int)?.Value.ToString() ?? "";
					}
					set
					{
						if (_Entry._CurrentValue == null)
							_Entry.AttachValue(new JSONObject.Int());
						// Unparsable text such as "abc" removes the value. "42" stores 42 as a
						// long in the JSON Int.
						if (!long.TryParse(value, out var newValue))
						{
							_Entry.Preset.Preset.RemoveDirectPropertyValue(_Entry.InnerEntry.Key);
							_Entry._CurrentValue = null;
						}
						if (_Entry._CurrentValue is JSONObject.Int s)
						{
							s.Value = newValue;
							_Entry.Preset.Preset.ContainingFile.MarkDirty();
						}
						_Entry.OnValueChanged();
					}
				}
			}

			/// <summary>
			/// An unset value reads as false. Any write attaches a Bool, so toggling always creates
			/// a direct value.
			/// </summary>
			private class BoolDataModel : ObservableBase, IBoolEntryDataModel
			{
				private readonly NormalEntry _Entry;
				public virtual void OnDataChanged()
				{
					OnPropertyChanged(nameof(BoolValue));
				}

				public BoolDataModel(NormalEntry entry)
				{
					_Entry = entry;
				}

				public virtual bool BoolValue
				{
					get
					{
						return (_Entry._CurrentValue as JSONObject.Bool)?.Value ?? false;
					}
					set
					{
						if (_Entry._CurrentValue == null)
							_Entry.AttachValue(new JSONObject.Bool());

						if (_Entry._CurrentValue is JSONObject.Bool s)
						{
							s.Value = value;
							_Entry.Preset.Preset.ContainingFile.MarkDirty();
						}
						_Entry.OnValueChanged();
					}
				}
			}

			/// <summary>
			/// Forwards to the owning entry's KEY=value list, which holds the parsing and
			/// write-back rules.
			/// </summary>
			private class DictionaryDataModel : ObservableBase, IDictionaryEntryDataModel
			{
				private readonly NormalEntry _Entry;
				public virtual void OnDataChanged()
				{
					OnPropertyChanged(nameof(KeyValueListValue));
				}

				public DictionaryDataModel(NormalEntry entry)
				{
					_Entry = entry;
				}

				public virtual string[] KeyValueListValue
				{
					get
					{
						return _Entry.KeyValueListValue;
					}
					set
					{
						_Entry.KeyValueListValue = value;
					}
				}
			}

			/// <summary>
			/// Same write rules as StringDataModel, plus the list of preset names the UI can pick
			/// from.
			/// </summary>
			private class PresetReferenceDataModel : ObservableBase, IPresetReferenceEntryDataModel
			{
				private readonly NormalEntry _Entry;
				public virtual void OnDataChanged()
				{
					OnPropertyChanged(nameof(StringValue));
				}

				public PresetReferenceDataModel(NormalEntry entry)
				{
					_Entry = entry;
				}

				public virtual string StringValue
				{
					get
					{
						return (_Entry._CurrentValue as JSONObject.String)?.Value;
					}
					set
					{
						if (_Entry._CurrentValue == null)
							_Entry.AttachValue(new JSONObject.String());
						if (string.IsNullOrEmpty(value))
						{
							_Entry.Preset.Preset.RemoveDirectPropertyValue(_Entry.InnerEntry.Key);
							_Entry._CurrentValue = null;
						}
						else if (_Entry._CurrentValue is JSONObject.String s)
						{
							s.Value = value;
							_Entry.Preset.Preset.ContainingFile.MarkDirty();
						}
						_Entry.OnValueChanged();
					}
				}

				public string[] ReferencedPresetNames => _Entry.ReferencedPresetNames;
			}
		}

		/// <summary>
		/// Shows one cache variable from the master dictionary entry as its own string field.
		/// Editability and clone/restore go to the master, so both rows always agree.
		/// </summary>
		private class DerivedEntry : EntryBase
		{
			private readonly NormalEntry _MasterEntry;

			public override ICMakePresetEntryDataModel DataModel { get; }

			public DerivedEntry(EditableCMakePreset preset, CMakePresetSchema.PresetEntry innerEntry, LoadedPreset.Property property, NormalEntry masterEntry) : base(preset, innerEntry, property)
			{
				_MasterEntry = masterEntry;
				masterEntry.PropertyChanged += MasterEntry_PropertyChanged;
				DataModel = new DerivedStringDataModel(this);
			}

			/// <summary>
			/// The master raises these names from OnValueChanged and the clone/restore methods;
			/// forwarding them refreshes this row's bindings.
			/// </summary>
			private void MasterEntry_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if(e.PropertyName == nameof(Editability) || e.PropertyName == nameof(StringValue))
					OnPropertyChanged(e.PropertyName);
			}

			public override EntryEditability Editability => _MasterEntry.Editability;

			public override string StringValue
			{
				get
				{
					// Takes the first line starting with "KEY=" and extracts the text after the
					// separator; returns the extraction of null when the key is absent.
					return KeyValueSplitter.ExtractValue(_MasterEntry.KeyValueListValue?.FirstOrDefault(x => x.StartsWith(InnerEntry.Key + "=")), '=', null);
				}
				set
				{
					// Example with key X and list ["X=1","Y=2"]: "3" gives ["X=3","Y=2"], "" gives
					// ["Y=2"], and with no X line "3" appends "X=3". The whole list is then
					// written back through the master's setter.
					List<string> list = _MasterEntry.KeyValueListValue?.ToList() ?? new List<string>();
					bool exists = false;
					for (int i = 0; i < list.Count; i++)
					{
						if (list[i].StartsWith(InnerEntry.Key + "="))
						{
							if(string.IsNullOrEmpty(value))
								list.RemoveAt(i);
							else
								list[i] = InnerEntry.Key + "=" + value;
							exists = true;
							break;
						}
					}
					if(!exists && !string.IsNullOrEmpty(value))
						list.Add(InnerEntry.Key + "=" + value);
					_MasterEntry.KeyValueListValue = list.ToArray();
				}
			}

			public override void CloneInheritedValue()
			{
				_MasterEntry.CloneInheritedValue();
			}

			public override void RestoreInheritedValue()
			{
				_MasterEntry.RestoreInheritedValue();
			}

			/// <summary>
			/// Relays StringValue to the DerivedEntry, so the UI sees an ordinary string field.
			/// </summary>
			private class DerivedStringDataModel : ObservableBase, IStringEntryDataModel
			{
				private readonly DerivedEntry _Entry;

				public DerivedStringDataModel(DerivedEntry entry)
				{
					_Entry = entry;
				}

				public void OnDataChanged()
				{
					OnPropertyChanged(nameof(StringValue));
				}

				public string StringValue
				{
					get
					{
						return _Entry.StringValue;
					}
					set
					{
						_Entry.StringValue = value;
					}
				}
			}
		}

		/// <summary>
		/// Single names one parent, None means no parent, and Multiple means the parents are the
		/// checked boxes in CheckListChoices.
		/// </summary>
		public enum ParentPresetMode
		{
			Single,
			None,
			Multiple,
		}
		/// <summary>
		/// Single choices carry a parent name and a checked flag for the multiple-parent list; the
		/// None and Multiple pseudo-choices carry only their mode.
		/// </summary>
		public class ParentPresetChoice : ObservableBase
		{
			private readonly ParentPresetSelector _Selector;
			public readonly string Name;
			public readonly ParentPresetMode Mode;

			private bool _IsChecked;

			public ParentPresetChoice(ParentPresetSelector selector, string name, bool isChecked)
			{
				Name = name;
				_Selector = selector;
				Mode = ParentPresetMode.Single;
				_IsChecked = isChecked;
			}
			public bool IsChecked
			{
				get => _IsChecked;
				// Each toggle pushes the recomputed parent list to the preset at once, which
				// rebuilds its entries.
				set
				{
					_IsChecked = value;
					OnPropertyChanged(nameof(IsChecked));
					_Selector.OnPresetCheckedChanged(this, value);
				}
			}

			/// <summary>
			/// Builds a pseudo-choice; Name stays null and IsChecked false.
			/// </summary>
			public ParentPresetChoice(ParentPresetSelector selector, ParentPresetMode mode)
			{
				Mode = mode;
				_Selector = selector;
			}
			public override string ToString()
			{
				switch (Mode)
				{
					case ParentPresetMode.None:
						return "(none)";
					case ParentPresetMode.Multiple:
						return "(multiple presets)";
					default:
						return Name;
				}
			}
		}
		public class ParentPresetSelector : ObservableBase
		{
			private ParentPresetChoice _Choice;
			private readonly EditableCMakePreset _Preset;

			public ParentPresetChoice Selection
			{
				get
				{
					return _Choice;
				}
				// Picking Multiple does not change the parents until boxes are checked. Picking
				// None yields null names, which clears the inherited list.
				set
				{
					_Choice = value;
					OnPropertyChanged(nameof(Selection));
					OnPropertyChanged(nameof(HasMultiple));
					if (value?.Mode != ParentPresetMode.Multiple)
						_Preset.UpdateInheritedPresets(SelectedParentNames);
				}
			}

			public ParentPresetSelector(EditableCMakePreset preset)
			{
				_Preset = preset;
				var parentPresetNames = preset.Preset.LookupPossibleParents();
				var currentParents = preset.Preset.InheritedPresetNames;
				// Order is None, then the current parents pre-checked, then other possible parents
				// unchecked, then Multiple.
				Choices = currentParents.EnsureNotNull().Select(n => new ParentPresetChoice(this, n, true)).Concat(parentPresetNames.EnsureNotNull().Select(n => new ParentPresetChoice(this, n, false))).PrependSlow(new ParentPresetChoice(this, ParentPresetMode.None)).AppendSlow(new ParentPresetChoice(this, ParentPresetMode.Multiple)).ToArray();
				CheckListChoices = Choices.ArrayWhere(c => c.Mode == ParentPresetMode.Single);
				// Assigns the field directly instead of the Selection setter, so building the
				// selector does not write parents back to the preset.
				if (currentParents.IsNullOrEmpty())
					_Choice = Choices.FirstOrDefault(c => c.Mode == ParentPresetMode.None);
				else if (currentParents.Length == 1)
					_Choice = Choices.FirstOrDefault(c => c.Name == currentParents[0]);
				else
					_Choice = Choices.FirstOrDefault(c => c.Mode == ParentPresetMode.Multiple);
			}

			public string[] SelectedParentNames
            {
				get
				{
					switch (Selection?.Mode)
					{
						case ParentPresetMode.Single:
							return new[] { Selection.Name };
						case ParentPresetMode.Multiple:
							return CheckListChoices.Where(c => c.IsChecked).ArraySelect(c => c.Name);
						default:
							return null;
					}
				}
            }

			public ParentPresetChoice[] Choices { get; }
			public ParentPresetChoice[] CheckListChoices { get; }

			public bool HasMultiple => Selection?.Mode == ParentPresetMode.Multiple;

			/// <summary>
			/// The value is not used: the full parent list is recomputed from the current
			/// selection.
			/// </summary>
			internal void OnPresetCheckedChanged(ParentPresetChoice choice, bool value)
			{
				_Preset.UpdateInheritedPresets(SelectedParentNames);
			}
		}

		/// <summary>
		/// Copies the effective properties and removes each key a schema entry claims. Whatever is
		/// left becomes generic entries after the schema ones.
		/// </summary>
		private void RebuildEntries()
		{
			var propertyTable = new Dictionary<string, LoadedPreset.Property>(Preset.EffectiveProperties);

			var list = new List<EntryBase>();
			int specialIndex = 0;
			foreach (var e in _CMakePresetGroup.Category.Entries.EnsureNotNull())
			{
				// A null schema key is looked up as "", so such an entry gets no property.
				if (propertyTable.TryGetValue(e.Key ?? "", out var property))
					propertyTable.Remove(e.Key);
				var item = new NormalEntry(this, e, property);
				// Special cache variables go to the front in their data-file order: with two of
				// them, they occupy indexes 0 and 1 ahead of every normal entry.
				if (e is CMakePresetSchema.PresetEntry.Dictionary edict && edict.Role == CMakePresetSchema.SpecialEntryRole.CacheVariableList)
				{
					foreach (var sca in KnownDataFiles.CMakeData.Value.Presets.SpecialCacheVariables.EnsureNotNull())
						list.Insert(specialIndex++, new DerivedEntry(this, sca, property, item));
				}
				list.Add(item);
			}

			// The name and the parent list are edited through Name and ParentPresets, not as
			// entries.
			propertyTable.Remove("name");
			propertyTable.Remove("inherits");
			foreach (var p in propertyTable)
			{
				CMakePresetSchema.PresetEntry e = null;
				// Only bool, int, string and dictionary values are editable generically; other
				// JSON kinds get no entry.
				if (p.Value.Value is JSONObject.Bool)
					e = new CMakePresetSchema.PresetEntry.Boolean();
				else if (p.Value.Value is JSONObject.Int)
					e = new CMakePresetSchema.PresetEntry.Int();
				else if (p.Value.Value is JSONObject.String)
					e = new CMakePresetSchema.PresetEntry.String();
				else if (p.Value.Value is JSONObject.Dictionary)
					e = new CMakePresetSchema.PresetEntry.Dictionary();
				if (e != null)
				{
					e.Key = e.Name = p.Key;
					list.Add(new NormalEntry(this, e, p.Value));
				}
			}

			_Entries = list.ToArray();
		}
		public ParentPresetSelector ParentPresets => _ParentPresets ?? (_ParentPresets = new ParentPresetSelector(this));
		private ParentPresetSelector _ParentPresets;
		public EntryBase[] Entries
		{
			get
			{
				if (_Entries == null)
					RebuildEntries();
				return _Entries;
			}
		}

		private EntryBase[] _Entries;
		private string _PendingName;

		public EditableCMakePreset(CMakePresetGroup group, LoadedPreset p)
		{
			_CMakePresetGroup = group;
			Preset = p;
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Run after the parent list changes. Existing entries hold the old effective properties,
		/// so entries, the parent selector and dependent bindings are all invalidated.
		/// </summary>
		public void RebuildProperties()
		{
			_Entries = null;
			Preset.InvalidateEffectiveProperties();
			OnPropertyChanged(nameof(Entries));
			OnPropertyChanged(nameof(ParentPresetChoice));
			OnPropertyChanged(nameof(Name));
			_ParentPresets = null;
			OnPropertyChanged(nameof(ParentPresets));
			OnPropertyChanged(nameof(UserFriendlyReference));
			OnPropertyChanged(nameof(RowSpan));
		}

		public void UpdateInheritedPresets(string[] names)
		{
			Preset.InheritedPresetNames = names;
			RebuildProperties();
		}

		/// <summary>
		/// Refuses while any preset in the group inherits from this one; the message lists each
		/// dependent indented on its own line.
		/// </summary>
		public void DeleteSelf()
		{
			var dependents = _CMakePresetGroup.Presets.Where(p2 => p2.Preset.InheritedPresetNames?.Contains(Name) ?? false).ArraySelect(p => "    " + p.Name);
			if (dependents.Length > 0)
			{
				throw new Exception("Cannot delete '" + Name + "' because the following presets are inherited from it:\r\n" + string.Join("\r\n", dependents));
			}

			Preset.DeleteSelf();
			_CMakePresetGroup.Presets.Remove(this);
		}

		/// <summary>
		/// Shows the pending name until CommitRename applies it; setting it only records it and
		/// marks the file dirty.
		/// </summary>
		public string Name
		{
			get => _PendingName ?? Preset.Name;
			set
			{
				_PendingName = value;
				OnPropertyChanged(nameof(Name));
				Preset.ContainingFile.MarkDirty();
			}
		}

		/// <summary>
		/// Without a configuration override manager this reads false, and setting it only raises
		/// notifications.
		/// </summary>
		public bool OverrideProjectSettings
		{
			get
			{
				return _CMakePresetGroup.Collection.ConfigOverrideManager?.IsOverridingConfigurationFor(Name, ConfigurationSection.Project) ?? false;
			}
			set
			{
				_CMakePresetGroup.Collection.ConfigOverrideManager?.SetOverrideFlag(Name, ConfigurationSection.Project, value);
				OnPropertyChanged(nameof(OverrideProjectSettings));
				Preset.ContainingFile.Collection.OnSettingsChanged();
			}
		}

		public bool OverrideBuildSettings
		{
			get
			{
				return _CMakePresetGroup.Collection.ConfigOverrideManager?.IsOverridingConfigurationFor(Name, ConfigurationSection.Build) ?? false;
			}
			set
			{
				_CMakePresetGroup.Collection.ConfigOverrideManager?.SetOverrideFlag(Name, ConfigurationSection.Build, value);
				OnPropertyChanged(nameof(OverrideBuildSettings));
				Preset.ContainingFile.Collection.OnSettingsChanged();
			}
		}

		public bool OverrideDebugSettings
		{
			get
			{
				return _CMakePresetGroup.Collection.ConfigOverrideManager?.IsOverridingConfigurationFor(Name, ConfigurationSection.Debug) ?? false;
			}
			set
			{
				_CMakePresetGroup.Collection.ConfigOverrideManager?.SetOverrideFlag(Name, ConfigurationSection.Debug, value);
				OnPropertyChanged(nameof(OverrideDebugSettings));
				Preset.ContainingFile.Collection.OnSettingsChanged();
			}
		}

		/// <summary>
		/// Does nothing when no rename is pending or the name is unchanged. All checks run before
		/// anything changes, so a failed rename leaves every preset untouched and the pending name
		/// still set.
		/// </summary>
		internal void CommitRename()
		{
			string prevName = Preset.Name;
			if (_PendingName != null && _PendingName != Preset.Name)
			{
				if (_PendingName == "")
					throw new Exception("New preset name cannot be empty");

				foreach (var p in _CMakePresetGroup.AllPresets)
				{
					if (p.Name == _PendingName)
						throw new Exception("The '" + _PendingName + "' preset is already defined in " + p.ContainingFile.FullPath);
				}

				//Rewire all references!
				foreach (var p in _CMakePresetGroup.AllPresets)
				{
					// Rewrites "inherits" and "configurePreset" references in every preset from
					// the old name to the new one before the preset itself is renamed.
					p.RenameReferences("inherits", prevName, _PendingName);
					p.RenameReferences("configurePreset", prevName, _PendingName);
				}

				_CMakePresetGroup.Collection.ConfigOverrideManager?.OnPresetRenamed(prevName, _PendingName);

				Preset.Name = _PendingName;
				_PendingName = null;
			}
		}
	}
}
