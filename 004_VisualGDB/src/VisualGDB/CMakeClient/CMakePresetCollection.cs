/*
 * Loads CMake preset JSON files (the main and user preset files under a local base directory, plus
 * every file they include), registers each preset under its kind and name, and lets callers edit
 * presets in place and collect the files that changed. The constructor loads the two top-level
 * files through TryLoadPresetCollection, which follows "include" entries recursively and turns
 * each "...Presets" list into LoadedPreset objects via RegisterPresets. A LoadedPreset wraps its
 * dictionary inside the file's JSON tree, so edits go straight into that tree; it merges
 * properties along its "inherits" chain into a cached table and marks its ParsedFile dirty, which
 * raises SettingsChanged. NewPresetDestination adds presets to a top-level file and builds that
 * file's root first if it was not loaded. DirtyFiles and ParsedFile.BuildNewLines supply the
 * edited files for writing back.
 */
using ZalmeZa.FileFormats;
using MeldeTia.Tools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.CMakeClient
{
	public class CMakePresetCollection 
	{
		/// <summary>
		/// One name-to-preset table per preset kind, indexed by the kind's integer value; a later
		/// registration under the same name replaces the earlier one.
		/// </summary>
		Dictionary<string, LoadedPreset>[] _Presets = Enumerable.Range(0, 5).ArraySelect(_=>new Dictionary<string, LoadedPreset>());
		List<ParsedFile> _ParsedFiles = new List<ParsedFile>();
		/// <summary>
		/// Only the two top-level files become destinations, and they do so even when missing, so a
		/// preset can be created in a file that does not exist yet.
		/// </summary>
		List<NewPresetDestination> _Destinations = new List<NewPresetDestination>();
		/// <summary>
		/// The local base resolves include paths and local-mode paths; the target base is used by
		/// every other expanding mode.
		/// </summary>
		readonly string _LocalBaseDirectory, _TargetBaseDirectory;
		public readonly IConfigurationOverrides ConfigOverrideManager;

		public const string MainPresetFileName = "CMakePresets.json";
		public const string UserPresetFileName = "CMakeUserPresets.json";
		const string PresetListSuffix = "Presets";

		public event EventHandler FinalCommitRequested;
		public void TriggerFinalCommit()
		{
			FinalCommitRequested?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler SettingsChanged;
		/// <summary>
		/// Called from ParsedFile.MarkDirty, so every edit made through a preset or a destination
		/// raises SettingsChanged.
		/// </summary>
		internal void OnSettingsChanged()
		{
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// With a null fsAccessor the files are read straight from disk. The main file loads before
		/// the user file, so a user preset with the same kind and name replaces the main one in the
		/// tables.
		/// </summary>
		public CMakePresetCollection(string localBase, string targetBase, IToolchainProvider2 fsAccessor, IConfigurationOverrides configOverrideManager = null)
		{
			_LocalBaseDirectory = localBase;
			_TargetBaseDirectory = targetBase;
			ConfigOverrideManager = configOverrideManager;
			TryLoadPresetCollection(PathUtil2.Combine(localBase, MainPresetFileName), fsAccessor, true);
			TryLoadPresetCollection(PathUtil2.Combine(localBase, UserPresetFileName), fsAccessor, true);
		}

		/// <summary>
		/// Reads the files again through the given accessor instead of copying this instance's
		/// in-memory JSON.
		/// </summary>
		public CMakePresetCollection ReparseIntoCopy(IToolchainProvider2 fsAccessor, IConfigurationOverrides configOverrides = null)
		{
			return new CMakePresetCollection(_LocalBaseDirectory, _TargetBaseDirectory, fsAccessor, configOverrides);
		}

		public IEnumerable<NewPresetDestination> Destinations 
		{
			get
			{
				return _Destinations;
			}
		}

		/// <summary>
		/// Failures are logged, not thrown; presets registered before a failure stay registered.
		/// </summary>
		void TryLoadPresetCollection(string path, IToolchainProvider2 fsAccessor, bool registerAsDestination = false)
		{
			try
			{
				string content = null;
				
				if(fsAccessor == null)
				{
					if (File.Exists(path))
						content = File.ReadAllText(path);
				}
				else if (fsAccessor.FindToolchain(path).Buffer != null)
					content = Encoding.UTF8.GetString(fsAccessor.FindToolchain(path).Buffer);

				NewPresetDestination registeredDestination = null;
				// The destination is added before the content check, so a missing file still gets
				// one, with no raw object attached; CreateNewPreset then builds a new root for it.
				if (registerAsDestination)
					_Destinations.Add(registeredDestination = new NewPresetDestination(this, path));

				if (content == null)
					return;

				// A root that is not a dictionary throws here and ends in the catch below, leaving
				// no ParsedFile for this path.
				var jsonobj = JsonReader.ParseDocument(content) as JSONObject.Dictionary ?? throw new Exception("Root object is not a JSON dictionary");
				var pending = new ParsedFile(path, jsonobj, this);
				_ParsedFiles.Add(pending);
				// Attaching the parsed root makes new presets go into the existing document
				// instead of replacing it.
				registeredDestination?.AttachRawObject(pending, jsonobj);

				// Includes load before this file's own presets are registered, so on a name clash
				// this file's preset wins. Paths are expanded without a preset and made absolute
				// against the local base: "sub/more.json" under base "C:\proj" becomes
				// "C:\proj\sub\more.json".
				if (jsonobj.TryLookupValue("include") is JSONObject.List includes)
					foreach (var include in includes.Contents.OfType<JSONObject.String>())
					{
						var resolvedInclude = ExpandVariables(include.Value, null, LoadedPreset.VarExpandMode.ExpandAndMakeAbsoluteLocalPath);
						TryLoadPresetCollection(resolvedInclude, fsAccessor);
					}

				foreach (var kv in jsonobj.Contents)
				{
					// For example "configurePresets" gives "configure", which parses to
					// CMakePresetKind.configure; keys ending in "Presets" that name no kind are
					// skipped.
					if (kv.Key.EndsWith(PresetListSuffix))
					{
						if (kv.Value is JSONObject.List list)
						{
							var kind = EnumNameLookup<CMakePresetKind>.Parse(kv.Key.Substring(0, kv.Key.Length - PresetListSuffix.Length));
							if (kind.HasValue)
								RegisterPresets(list, kind.Value, pending);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to parse " + path);
			}
		}

		public IEnumerable<LoadedPreset> GetPresetsOfKind(CMakePresetKind kind) => _Presets[(int)kind]?.Values.EnsureNotNull();

		/// <summary>
		/// Concatenates the first two per-kind tables, drops hidden presets and returns the result
		/// as an array.
		/// </summary>
		public IEnumerable<LoadedPreset> VisibleBuildablePresets => _Presets[0].Values.Concat(_Presets[1].Values).ArrayWhere(p => !p.IsHidden);

		public IEnumerable<LoadedPreset> AllPresets => _Presets.WhereNotNull().SelectMany(x => x.Values);

		/// <summary>
		/// Files edited since loading, or created through a destination.
		/// </summary>
		public IEnumerable<ParsedFile> DirtyFiles => _ParsedFiles.Where(f => f.IsDirty);

		/// <summary>
		/// Presets without a name are dropped; a duplicate name replaces the earlier entry of the
		/// same kind.
		/// </summary>
		void RegisterPresets(JSONObject obj, CMakePresetKind kind, ParsedFile file)
		{
			if (obj is JSONObject.List list)
				foreach (var presets in LoadedPreset.TranslateCollection(this, file, list, kind))
					if (!string.IsNullOrEmpty(presets.Name))
						_Presets[(int)kind][presets.Name] = presets;
		}

		/// <summary>
		/// Returns the value unchanged for None or null. Other modes substitute ${...} macros
		/// through the callback, which yields null for unknown names and for preset-dependent names
		/// when no preset is given. Example: "${sourceDir}/build" in local mode with base "/src"
		/// becomes "/src/build".
		/// </summary>
		string ExpandVariables(string value, LoadedPreset preset, LoadedPreset.VarExpandMode mode)
		{
			if (mode == LoadedPreset.VarExpandMode.None || value == null)
				return value;

			var baseDir = mode == LoadedPreset.VarExpandMode.ExpandAndMakeAbsoluteLocalPath ? _LocalBaseDirectory : _TargetBaseDirectory;

			value = VariableExpander.ReplaceMatches(value, VariableExpander.DollarBraceSyntax, k =>
			 {
				 switch (k)
				 {
					 case "sourceDir": return baseDir;
					 case "sourceParentDir": return PathUtil2.ParentDirectory(baseDir);
					 case "sourceDirName": return PathUtil2.ToFullPath(baseDir);
					 case "presetName": return preset == null ? null : PathUtil2.ToFullPath(preset.Name);
					 // The generator comes from this preset's own or inherited value, falling back
					 // to its configure preset.
					 case "generator": return preset == null ? null : (preset.LookupStringProperty("generator") ?? preset.TryFindConfigurationPreset()?.LookupStringProperty("generator"));
					 case "fileDir": return preset == null ? null : PathUtil2.ParentDirectory(preset.ContainingFile.FullPath);
					 case "dollar":
						 return "$";
				 }
				 return null;
			 });

			// Values containing "://" are left alone. Other relative results in either absolute
			// mode are combined with the base directory of that mode.
			if (mode == LoadedPreset.VarExpandMode.ExpandAndMakeAbsoluteLocalPath || mode == LoadedPreset.VarExpandMode.ExpandAndMakeAbsoluteTargetPath)
				if (!value.Contains("://") && PathUtil2.IsRelative(value))
					value = PathUtil2.Combine(baseDir, value);
			return value;
		}

		LoadedPreset TryLookupPreset(string pn, CMakePresetKind kind)
		{
			// A null name maps to the empty string, which RegisterPresets never registers.
			return _Presets[(int)kind].GetOrDefault(pn ?? "");
		}

		/// <summary>
		/// Target file for new presets, one per top-level preset file.
		/// </summary>
		public class NewPresetDestination
		{
			readonly string _Path;
			readonly CMakePresetCollection _Collection;

			ParsedFile _File;
			JSONObject.Dictionary _Dictionary;

			internal void AttachRawObject(ParsedFile file, JSONObject.Dictionary dict)
			{
				_File = file;
				_Dictionary = dict;
			}

			public NewPresetDestination(CMakePresetCollection collection, string path)
			{
				_Path = path;
				_Collection = collection;
			}

			public override string ToString() => PathUtil2.ToFullPath(_Path);

			/// <summary>
			/// Builds a preset object holding only "name". If the file was not loaded, a root
			/// carrying the schema's default format version and minimum CMake version is created
			/// and registered as a new ParsedFile with CreatePending set. The object is then
			/// appended to the kind's list and registered by name, replacing any preset of that
			/// kind and name.
			/// </summary>
			public LoadedPreset CreateNewPreset(CMakePresetKind kind, string newPresetName)
			{
				var obj = new JSONObject.Dictionary();
				obj.Contents["name"] = new JSONObject.String { Value = newPresetName };

				if (_File == null || _Dictionary == null)
				{
					_Dictionary = new JSONObject.Dictionary();

					var schema = KnownDataFiles.CMakeData.Value.Presets;

					// "3.20.0" splits into major 3, minor 20 and patch 0; any other number of
					// parts leaves cmakeMinimumRequired out.
					var cmakeVer = schema.DefaultCMakeVersion?.Split('.');

					_Dictionary.Contents["version"] = new JSONObject.Int { Value = schema.DefaultFormatVersion };
					if (cmakeVer != null && cmakeVer.Length == 3)
						_Dictionary.Contents["cmakeMinimumRequired"] = new JSONObject.Dictionary(new Dictionary<string, JSONObject>
					{
						{ "major", new JSONObject.Int{ Value = int.Parse(cmakeVer[0]) } },
						{ "minor", new JSONObject.Int{ Value = int.Parse(cmakeVer[1]) } },
						{ "patch", new JSONObject.Int{ Value = int.Parse(cmakeVer[2]) } },
					});

					_File = new ParsedFile(_Path, _Dictionary, _Collection) { CreatePending = true };
					_Collection._ParsedFiles.Add(_File);
				}

				// The key is the kind name plus the suffix, e.g. "buildPresets"; the list is
				// created when absent, and an existing non-list value throws below.
				var newList = (_Dictionary.Contents.GetOrDefault(kind + PresetListSuffix)) ?? (_Dictionary.Contents[kind + PresetListSuffix] = new JSONObject.List());

				var targetList = newList as JSONObject.List ?? throw new Exception($"Invalid {kind}Presets in " + _File.FullPath);
				// The preset wraps the same object that goes into the list, so later edits through
				// it change the file's JSON.
				var preset = new LoadedPreset(_Collection, obj, kind, _File, targetList);
				targetList.AddSlow(obj);
				_Collection._Presets[(int)kind][newPresetName] = preset;
				_File.MarkDirty();
				return preset;
			}
		}

		/// <summary>
		/// One loaded or created preset file; its root dictionary is shared with the presets inside
		/// it, so their edits show in BuildNewLines.
		/// </summary>
		public class ParsedFile
		{
			public readonly string FullPath;
			public readonly CMakePresetCollection Collection;
			JSONObject.Dictionary _RootObject;

			public ParsedFile(string path, JSONObject.Dictionary coll, CMakePresetCollection collection)
			{
				FullPath = path;
				_RootObject = coll;
				Collection = collection;
			}

			public bool IsDirty { get; private set; }

			/// <summary>
			/// Set only for files created by CreateNewPreset; nothing in this class reads it.
			/// </summary>
			public bool CreatePending;

			public void MarkDirty()
			{
				IsDirty = true;
				Collection?.OnSettingsChanged();
			}

			/// <summary>
			/// Reformats the whole root, not only the changed parts, and splits the text at '\n'.
			/// </summary>
			public string[] BuildNewLines() => _RootObject.Format(JSONObject.FormatFlags.None).Split('\n');
		}

		public class LoadedPreset
		{
			public readonly CMakePresetCollection Collection;
			readonly JSONObject.List _ContainingList;
			public readonly ParsedFile ContainingFile;
			/// <summary>
			/// The dictionary inside the file's JSON tree; writing to it writes to the file.
			/// </summary>
			readonly JSONObject.Dictionary _RawUmergedObject;
			/// <summary>
			/// Null until EffectiveProperties is first read; the property setters keep it in step,
			/// while other changes need InvalidateEffectiveProperties.
			/// </summary>
			Dictionary<string, Property> _CachedMergedProperties;
			public readonly CMakePresetKind Kind;
			/// <summary>
			/// Captured at construction; the Name setter does not change it.
			/// </summary>
			public readonly string OriginalName;

			public JSONObject RawObject => _RawUmergedObject;
			public string Name
			{
				get => (_RawUmergedObject.TryLookupValue("name") as JSONObject.String)?.Value;
				set
				{
					// Only the JSON value changes; the preset stays registered under its old key,
					// and references in other presets are handled per property by
					// RenameReferences.
					if (string.IsNullOrEmpty(value))
						throw new Exception("Cannot set preset name to an empty string");

					if (!(_RawUmergedObject.Contents["name"] is JSONObject.String str))
						throw new Exception("Missing preset name");

					str.Value = value;
					ContainingFile.MarkDirty();
				}
			}

			public bool IsHidden => (_RawUmergedObject.TryLookupValue("hidden") as JSONObject.Bool)?.Value ?? false;

			/// <summary>
			/// Walks contributing presets from the farthest ancestor to this one, so the last write
			/// per top-level key is the nearest definition. Example: A defines "generator" and B
			/// inherits A and defines it too, so B's entry originates in B and its
			/// OverriddenProperty holds A's.
			/// </summary>
			void ExportPropertiesRecursively(Dictionary<string, Property> dict)
			{
				foreach (var node in AllPresetsContributingProperties)
					foreach (var kv in node._RawUmergedObject.Contents)
						dict[kv.Key] = new Property(node, kv.Value, dict.GetOrDefault(kv.Key));
			}

			/// <summary>
			/// Depth-first, parents in listed order before self: for C inheriting ["A","B"] the
			/// list is A, B, C, so B's values override A's. Parents are looked up only among
			/// presets of the same kind, and missing ones are skipped. presetStack holds the
			/// current path to skip cycles; a parent reached by two paths is added twice.
			/// </summary>
			void LookupAllPresetsContributingProperties(List<LoadedPreset> presets, HashSet<LoadedPreset> presetStack)
			{
				var inheritedNames = InheritedPresetNames;

				if (!inheritedNames.IsNullOrEmpty())
				{
					try
					{
						presetStack.Add(this);
						foreach (var inh in inheritedNames.EnsureNotNull())
						{
							var parent = Collection.TryLookupPreset(inh, Kind);
							if (parent != null && !presetStack.Contains(parent))
								parent.LookupAllPresetsContributingProperties(presets, presetStack);
						}
					}
					finally
					{
						// Removed in finally so the stack holds only the current path even when a
						// lookup throws.
						presetStack.Remove(this);
					}
				}
				presets.Add(this);
			}

			IEnumerable<LoadedPreset> AllPresetsContributingProperties
			{
				get
				{
					var presets = new List<LoadedPreset>();
					LookupAllPresetsContributingProperties(presets, new HashSet<LoadedPreset>());
					return presets;
				}
			}

			/// <summary>
			/// Computed once; later edits to parents or to "inherits" show up only after
			/// InvalidateEffectiveProperties.
			/// </summary>
			public Dictionary<string, Property> EffectiveProperties
			{
				get
				{
					if (_CachedMergedProperties == null)
					{
						_CachedMergedProperties = new Dictionary<string, Property>();
						ExportPropertiesRecursively(_CachedMergedProperties);
					}
					return _CachedMergedProperties;
				}
			}

			public class Property
			{
				public readonly LoadedPreset OriginatingPreset;
				public readonly JSONObject Value;
				public Property OverriddenProperty;

				public Property(LoadedPreset originatingPreset, JSONObject value, Property overriddenProperty)
				{
					OriginatingPreset = originatingPreset;
					Value = value;
					OverriddenProperty = overriddenProperty;
				}
			}

			/// <summary>
			/// The preset's own value is checked before the merged one; non-string values give
			/// null, and expansion runs on the result, leaving null as null.
			/// </summary>
			public string LookupStringProperty(string pn, VarExpandMode expandMode= VarExpandMode.None)
			{
				if (pn == null)
					return null;

				var uv = _RawUmergedObject.TryLookupValue(pn);

				if(uv == null)
					uv = EffectiveProperties.GetOrDefault(pn)?.Value;

				var sv = (uv as JSONObject.String)?.Value;

				if(expandMode != VarExpandMode.None)
					sv = Collection.ExpandVariables(sv, this, expandMode);

				return sv;
			}



			public string[] InheritedPresetNames
			{
				get
				{
					// A non-empty string gives one name and a list gives its string entries;
					// anything else, including an empty string, gives null.
					var prop = _RawUmergedObject.TryLookupValue("inherits");
					if (prop is JSONObject.String str && !string.IsNullOrEmpty(str.Value))
						return new string[] { str.Value };

					if (prop is JSONObject.List list)
						return list.Contents.EnsureNotNull().OfType<JSONObject.String>().Select(s => s.Value).ToArray();

					return null;
				}
				set
				{
					// Writes the shortest form: no names removes the key, one name is stored as a
					// string, several as a list.
					if (value == null || value.Length == 0)
						_RawUmergedObject.Contents.Remove("inherits");
					else if (value.Length == 1)
						_RawUmergedObject.Contents["inherits"] = new JSONObject.String { Value = value[0] };
					else
						_RawUmergedObject.Contents["inherits"] = new JSONObject.List(value.ArraySelect(s => new JSONObject.String { Value = s }));
				}
			}

			public const string ConfigurationPresetReference = "configurePreset";

			/// <summary>
			/// A configure preset is its own configuration; other kinds resolve their
			/// "configurePreset" name, own or inherited, among configure presets and return null
			/// when it is missing.
			/// </summary>
			public LoadedPreset TryFindConfigurationPreset()
			{
				if (Kind == CMakePresetKind.configure)
					return this;
				return Collection.TryLookupPreset(LookupStringProperty(ConfigurationPresetReference), CMakePresetKind.configure);
			}

			/// <summary>
			/// Example: binaryDir "${sourceDir}/out" with target base "/home/u/proj" resolves to
			/// "/home/u/proj/out" when onTarget is true.
			/// </summary>
			public string GetResolvedBinaryDirectory(bool onTarget)
			{
				var preset = this;
				if (Kind != CMakePresetKind.configure)
					preset = TryFindConfigurationPreset();
				return preset?.LookupStringProperty("binaryDir", onTarget ? VarExpandMode.ExpandAndMakeAbsoluteTargetPath : VarExpandMode.ExpandAndMakeAbsoluteLocalPath);
			}

			public LoadedPreset(CMakePresetCollection coll, JSONObject.Dictionary obj, CMakePresetKind kind, ParsedFile file, JSONObject.List list)
			{
				_RawUmergedObject = obj;
				Collection = coll;
				_ContainingList = list;
				ContainingFile = file;
				Kind = kind;
				OriginalName = Name;
			}

			public override string ToString() => Name;

			/// <summary>
			/// Non-dictionary entries are skipped, and a preset whose construction throws is logged
			/// and left out while the rest continue; the iterator runs lazily as RegisterPresets
			/// enumerates it.
			/// </summary>
			public static IEnumerable<LoadedPreset> TranslateCollection(CMakePresetCollection coll, ParsedFile file, JSONObject.List list, CMakePresetKind kind)
			{
				foreach (var dict in list.Contents.OfType<JSONObject.Dictionary>())
				{
					LoadedPreset preset = null;
					try
					{
						preset = new LoadedPreset(coll, dict, kind, file, list);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to parse a preset in " + file.FullPath);
					}
					if (preset != null)
						yield return preset;
				}
			}

			/// <summary>
			/// A cached entry that came from this preset falls back to the value it overrode, or is
			/// removed if there was none; entries from parents are left alone. The file is marked
			/// dirty even when the key was absent.
			/// </summary>
			public void RemoveDirectPropertyValue(string key)
			{
				_RawUmergedObject.Contents.Remove(key);
				if (_CachedMergedProperties != null && _CachedMergedProperties.TryGetValue(key, out var val) && val.OriginatingPreset == this)
				{
					if (val.OverriddenProperty == null)
						_CachedMergedProperties.Remove(key);
					else
						_CachedMergedProperties[key] = val.OverriddenProperty;
				}
				ContainingFile.MarkDirty();
			}

			public void SetDirectPropertyValue(string key, string value)
			{
				SetDirectPropertyValue(key, new JSONObject.String { Value = value });
			}

			/// <summary>
			/// A null value removes the key. In the cache the new value overrides whatever this
			/// preset's previous value overrode, so repeated sets do not stack this preset's own
			/// values.
			/// </summary>
			public void SetDirectPropertyValue(string key, JSONObject value)
			{
				if (value == null)
					RemoveDirectPropertyValue(key);
				else
				{
					_RawUmergedObject.Contents[key] = value;
					if (_CachedMergedProperties != null)
					{
						var lastValue = _CachedMergedProperties.GetOrDefault(key);
						if (lastValue?.OriginatingPreset == this)
							lastValue = lastValue.OverriddenProperty;

						_CachedMergedProperties[key] = new Property(this, value, lastValue);
					}
					ContainingFile.MarkDirty();
				}
			}

			public void InvalidateEffectiveProperties()
			{
				_CachedMergedProperties = null;
			}

			/// <summary>
			/// None leaves values untouched and ExpandVars expands against the target base; the two
			/// absolute modes also combine relative results with their base directory.
			/// </summary>
			public enum VarExpandMode
			{
				None,
				ExpandVars,
				ExpandAndMakeAbsoluteLocalPath,
				ExpandAndMakeAbsoluteTargetPath,
			}

			/// <summary>
			/// Lists presets of the same kind that are neither this preset nor its ancestors and do
			/// not already inherit from it. If B inherits A, B is not offered as a parent for A,
			/// which keeps the chain free of cycles.
			/// </summary>
			public string[] LookupPossibleParents()
			{
				var candidates = Collection.GetPresetsOfKind(Kind);
				var blacklist = this.AllPresetsContributingProperties;

				return candidates.Except(blacklist).Where(p => !p.AllPresetsContributingProperties.Contains(this)).ArraySelect(p=>p.Name);
			}

			public void DeleteSelf()
			{
				// Rebuilds the containing list without this preset's object.
				_ContainingList.Contents = _ContainingList.Contents.EnsureNotNull().Except(new[] { _RawUmergedObject }).ToArray();
				// Removal drops every key registered for this preset, which still holds the
				// original name after a rename made through the Name setter.
				var registered = Collection._Presets[(int)Kind];
				foreach (var key in registered.Where(kv => kv.Value == this).Select(kv => kv.Key).ToArray())
					registered.Remove(key);
				ContainingFile.MarkDirty();
			}

			/// <summary>
			/// Replaces oldName with newName where the property is that string or a list containing
			/// it, marking the file dirty per replacement.
			/// </summary>
			internal void RenameReferences(string propertyName, string oldName, string newName)
			{
				var entry = _RawUmergedObject.TryLookupValue(propertyName);
				if (entry is JSONObject.String str)
				{
					if (str.Value == oldName)
					{
						str.Value = newName;
						ContainingFile.MarkDirty();
					}
				}
				else if (entry is JSONObject.List list)
				{
					foreach (var kv in list.Contents.EnsureNotNull().OfType<JSONObject.String>())
						if (kv.Value == oldName)
						{
							kv.Value = newName;
							ContainingFile.MarkDirty();
						}
				}
			}

			public CMakePresetSummary ComputeSummary(bool forBuilding)
			{
				// CanReferenceDirectly is true unless the summary is for building and the preset
				// is not a build preset.
				return new CMakePresetSummary()
				{
					Name = Name,
					LocalBuildPresetDirectory = GetResolvedBinaryDirectory(false),
					TargetBuildPresetDirectory = GetResolvedBinaryDirectory(true),
					CanReferenceDirectly = !forBuilding || this.Kind == CMakePresetKind.build,
				};
			}
			/// <summary>
			/// Parents take precedence over the configure reference; ["a","b"] gives "a, b".
			/// Returns null when neither is set.
			/// </summary>
			public CMakePresetReference ComputeUserFriendlyReference()
			{
				var inherited = InheritedPresetNames;
				if (!inherited.IsNullOrEmpty())
					return new CMakePresetReference(CMakePresetReference.PresetReferenceKind.parent, string.Join(", ", inherited));

				var configure = this.LookupStringProperty(ConfigurationPresetReference);
				if (configure != null)
					return new CMakePresetReference(CMakePresetReference.PresetReferenceKind.configure, configure);

				return null;
			}

			/// <summary>
			/// Creates a direct "cacheVariables" dictionary when the preset has none of its own;
			/// since merging works per top-level key, that dictionary hides a parent's whole
			/// "cacheVariables" in EffectiveProperties. Throws if the existing value is not a
			/// dictionary. It neither marks the file dirty nor updates the merged cache.
			/// </summary>
			public void SetCacheVariable(string key, string value)
			{
				if(!_RawUmergedObject.Contents.TryGetValue("cacheVariables", out var dict))
					dict = _RawUmergedObject.Contents["cacheVariables"] = new JSONObject.Dictionary();

				(dict as JSONObject.Dictionary ?? throw new Exception("cacheVariables is not a dictionary object")).Contents[key] = new JSONObject.String { Value = value };
			}

			/// <summary>
			/// Works like SetCacheVariable for "environment", with the same per-key hiding of a
			/// parent's dictionary and no dirty marking.
			/// </summary>
			public void SetEnvironmentVariable(string key, string value)
			{
				if (!_RawUmergedObject.Contents.TryGetValue("environment", out var dict))
					dict = _RawUmergedObject.Contents["environment"] = new JSONObject.Dictionary();

				(dict as JSONObject.Dictionary ?? throw new Exception("environment is not a dictionary object")).Contents[key] = new JSONObject.String { Value = value };
			}
		}
	}
}
