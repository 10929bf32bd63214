/*
 * Keeps per-symbol flag bits, global and local sets of disabled filter names, a history of
 * suggested filters, and per-file filter overrides for a code explorer, and stores them in a
 * folder next to the solution file. The constructor reads the node flags file: a header, then
 * symbol/flag pairs, then file-keyed filter states. Dispose writes the same layout back, so the
 * read and write orders must stay in step. After loading, UpdateFlags is the path that changes
 * flags and raises SymbolFlagsChanged, and ClearFavorites and LoadFavorites both go through it.
 * Favorites can also be exported to and imported from a separate file with its own header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.GUI.WPF.SmartTextEditors;
using CppProjectEngine.CodeExplorer;
using System.IO;
using MeldeTia.Tools;

public class GlobalSymbolPersistence : IGlobalSymbolPersistenceManager, IDisposable
{
	public string SelectedNodeID { get; set; }
	/// <summary>
	/// Both filter sets live only in memory here; Dispose writes neither of them.
	/// </summary>
	public readonly FilterPersistenceManager GlobalFilterSet = new FilterPersistenceManager();
	public readonly FilterPersistenceManager LocalFilterSet = new FilterPersistenceManager();

	IFilterPersistenceManager IGlobalSymbolPersistenceManager.GlobalFilters
	{
		get { return GlobalFilterSet; }
	}

	/// <summary>
	/// Stores the disabled names, so any filter never mentioned counts as enabled.
	/// </summary>
	public class FilterPersistenceManager : IFilterPersistenceManager
	{
		public string[] DisabledFilters
		{
			get { return _DisabledFilters.ToArray(); }
			// The getter returns a new array, so callers cannot change the set through it; the
			// setter collapses duplicate names into one entry.
			set { _DisabledFilters = value.EnsureNotNull().ToHashSet(null); }
		}

		public bool IsFilterEnabled(string filter)
		{
			return !_DisabledFilters.Contains(filter);
		}

		/// <summary>
		/// Because the backing store is a HashSet, repeating the same call leaves the state
		/// unchanged.
		/// </summary>
		public void SetFilterEnabled(string filter, bool enabled)
		{
			if (enabled)
				_DisabledFilters.Remove(filter);
			else
				_DisabledFilters.Add(filter);
		}

		HashSet<string> _DisabledFilters = new HashSet<string>();
	}

	/// <summary>
	/// Keeps filter suggestions as one line per entry in FilterHistory.txt inside the storage
	/// directory.
	/// </summary>
	class FilterHistoryManager : ObservableBase, IFilterSuggestionManager
    {
		string _PersistenceFile;
		public int AutoAddTimeout { get { return 10000; } }
		string[] _SuggestedFilters = new string[0];
		public FilterHistoryManager(string storageDirectory)
        {
            _PersistenceFile = Path.Combine(storageDirectory, "FilterHistory.txt");
			// With no history file, the list stays the empty array.
			if (File.Exists(_PersistenceFile))
				SuggestedFilters = File.ReadAllLines(_PersistenceFile);
		}

		public string[] SuggestedFilters
        {
            get { return _SuggestedFilters; }
			// The setter raises a change notification, so listeners see every add or remove.
			private set { _SuggestedFilters = value; OnPropertyChanged(nameof(SuggestedFilters)); }
        }

		public void AddSuggestion(string name, SuggestionAddReason reason)
        {
			if (string.IsNullOrEmpty(name))
				return;
			// Distinct keeps a repeated name from growing the list: ["a","b"] plus "a" still has
			// two entries. The reason argument is not used.
			SuggestedFilters = SuggestedFilters.AppendSlow(name).Distinct().ToArray();
			Save();
        }

        public void RemoveSuggestion(string name)
        {
            if(string.IsNullOrEmpty(name))
                return;
            // Except removes every copy of the name, and the result is saved straight away.
            SuggestedFilters = SuggestedFilters.Except(new[] { name }).Distinct().ToArray();
            Save();
        }

        void Save()
        {
            // Write errors are swallowed, so the list in memory stays as it is even when the file
            // could not be written.
            try
            {
                if(SuggestedFilters.Length > 0)
                    File.WriteAllLines(_PersistenceFile, SuggestedFilters);
            }
            catch { }
        }
    }

    /// <summary>
    /// Null when no solution file was given.
    /// </summary>
    public readonly IFilterSuggestionManager SuggestionManager;
	/// <summary>
	/// Maps a symbol name to its flag bits; a symbol with no entry has the default flags.
	/// </summary>
	Dictionary<string, GlobalSymbolFlags> _Flags = new Dictionary<string, GlobalSymbolFlags>();
	EventHandler<SymbolFlagsChangedArgs> _AllFlagsEvent;
	/// <summary>
	/// Subscription changes happen under a lock so that concurrent add and remove calls do not lose
	/// handlers.
	/// </summary>
	public event EventHandler<SymbolFlagsChangedArgs> SymbolFlagsChanged { add { lock(this) _AllFlagsEvent += value;} remove { lock(this) _AllFlagsEvent -= value;} }
	/// <summary>
	/// Both stay null without a solution file, which makes Dispose skip saving.
	/// </summary>
	readonly string _StorageDirectory, _NodeFlagsFile;
	/// <summary>
	/// Header for the node flags file. A file whose header or version does not match is ignored on
	/// load.
	/// </summary>
	const string _NodeFlagsMagic = "XXNODEFLAGS\0";
	const int _NodeFlagsVersion = 2;
	/// <summary>
	/// Separate header for the exported favorites file. LoadFavorites rejects a mismatch by
	/// throwing.
	/// </summary>
	const string _Magic = "XXFAVORITELIST";
	const int _Version = 1;
    readonly PathUtilities2 _App;
    public GlobalSymbolPersistence(PathUtilities2 app, string solutionFile)
    {
        _App = app;
		if (solutionFile != null)
        {
            _StorageDirectory = Path.Combine(Path.GetDirectoryName(solutionFile), ".visualgdb\\CodeExplorer");
			_NodeFlagsFile = Path.Combine(_StorageDirectory, "NodeFlags.dat");
			SuggestionManager = new FilterHistoryManager(_StorageDirectory);

			if (File.Exists(_NodeFlagsFile))
			{
				try
				{
					// The whole file is read into memory. If it is truncated, the reader throws;
					// the catch then keeps whatever entries were already read.
					BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(_NodeFlagsFile)));
					var magic = reader.ReadBytes(_NodeFlagsMagic.Length);
					var version = reader.ReadInt32();
					// With ASCII the header's character count equals its byte count, so the bytes
					// read can be compared directly.
					if (magic.SequenceEqual(Encoding.ASCII.GetBytes(_NodeFlagsMagic)) && version == _NodeFlagsVersion)
					{
						int count = reader.ReadInt32();
						for (int i = 0; i < count; i++)
						{
							// Each entry is an int32 byte length, the UTF-8 name bytes, then int32
							// flags. A later duplicate name overwrites an earlier one.
							int nameSize = reader.ReadInt32();
							var nameBytes = reader.ReadBytes(nameSize);
							int flags = reader.ReadInt32();
							_Flags[Encoding.UTF8.GetString(nameBytes)] = (GlobalSymbolFlags)flags;
						}
                        // The association section is a count followed, for each file, by a
                        // length-prefixed string, an int32 scope and a FileFilterState.
                        int totalAssocCount = reader.ReadInt32();
                        _App.LogMessage($"{_NodeFlagsFile} => {count} flags, {totalAssocCount} files");
                        for (int fileIndex = 0; fileIndex < totalAssocCount; fileIndex++)
                        {
                            var fileName = reader.ReadString();
                            var type = (CodeArtifactType)reader.ReadInt32();
                            _AssociationData[new FileKey(fileName, type)] = FileFilterState.Read(reader);
                        }
                    }
				}
				catch
				{
				}
			}
		}
	}

	public GlobalSymbolFlags GetFlags(string symbol)
	{
		// A null symbol is looked up under the empty key.
		return _Flags.GetOrDefault(symbol ?? "");
	}

	public void UpdateFlags(string symbol, GlobalSymbolFlags flags, bool set, object context = null)
	{
		if (string.IsNullOrEmpty(symbol))
			return;

		// Example: old flags IsFavorite|X with set=false and flags=IsFavorite gives X. The event
		// fires only on a real change and carries the requested bits, not the resulting value.
		var oldFlags = GetFlags(symbol);
		GlobalSymbolFlags newFlags;
		if (set)
			newFlags = oldFlags | flags;
		else
			newFlags = oldFlags & ~flags;

		if (newFlags != oldFlags)
		{
			_Flags[symbol ?? ""] = newFlags;
			_AllFlagsEvent?.Invoke(this, new SymbolFlagsChangedArgs(symbol, flags, set, context));
		}
	}

	public string[] GetFavoriteSymbols()
	{
		// Picks every symbol whose IsFavorite bit is set, whatever its other bits are.
		return _Flags.ArrayWhere(kv => (kv.Value & GlobalSymbolFlags.IsFavorite) != 0).ArraySelect(kv => kv.Key);
	}

	public void Dispose()
	{
		if(_NodeFlagsFile != null)
		{
			try
			{
				// The directory may not exist yet on the first save.
				Directory.CreateDirectory(_StorageDirectory);
				MemoryStream ms = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(ms);

				writer.Write(Encoding.ASCII.GetBytes(_NodeFlagsMagic));
				writer.Write(_NodeFlagsVersion);
				writer.Write(_Flags.Count);
				foreach (var kv in _Flags)
				{
					var bytes = Encoding.UTF8.GetBytes(kv.Key ?? "");
					writer.Write(bytes.Length);
					writer.Write(bytes);
					writer.Write((int)kv.Value);
				}

				// Empty states are skipped, so a file whose filters all match their defaults is
				// not saved.
				var assocArray = _AssociationData.Where(pair => !pair.Value.IsEmpty).ToArray();
				writer.Write(assocArray.Length);
                _App.LogMessage($"{_NodeFlagsFile} <= {_Flags.Count} flags, {assocArray.Length} files");
                foreach(var kv in assocArray)
				{
					// This length-prefixed string write matches the ReadString call in the
					// constructor.
					writer.Write(kv.Key.FileName);
					writer.Write((int)kv.Key.Scope);
					kv.Value.WriteTo(writer);
				}
				writer.Flush();
				// The whole image is built in memory first and written to disk in one call.
				File.WriteAllBytes(_NodeFlagsFile, ms.ToArray());
			}
			catch
			{
				return;
			}
		}
	}

	public void ClearFavorites()
	{
		// Iterates a copy because UpdateFlags writes into _Flags.
		foreach (var kv in _Flags.ToArray())
			UpdateFlags(kv.Key, GlobalSymbolFlags.IsFavorite, false, null);
	}
	public void LoadFavorites(string file)
	{
		// Unlike the constructor, this method lets format and I/O errors reach the caller.
		BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(file)));
		var magic = reader.ReadBytes(_Magic.Length);
		var version = reader.ReadInt32();
		if (!magic.SequenceEqual(Encoding.ASCII.GetBytes(_Magic)) || version != _Version)
			throw new Exception("Invalid file format");
		HashSet<string> symbols = new HashSet<string>();
		int totalCount = reader.ReadInt32();
		for (int i = 0; i < totalCount; i++)
		{
			int nameSize = reader.ReadInt32();
			var nameBytes = reader.ReadBytes(nameSize);
			symbols.Add(Encoding.UTF8.GetString(nameBytes));
		}
		// Known symbols get IsFavorite set or cleared and are removed from the set, so the next
		// loop adds only new names. Example: _Flags {a,b} and file {b,c} give a cleared, b set and
		// c added.
		foreach (var kv in _Flags.ToArray())
		{
			bool isFavorite = symbols.Contains(kv.Key);
			UpdateFlags(kv.Key, GlobalSymbolFlags.IsFavorite, isFavorite, null);
			if (isFavorite)
				symbols.Remove(kv.Key);
		}
		foreach(var leftOver in symbols)
			UpdateFlags(leftOver, GlobalSymbolFlags.IsFavorite, true, null);
	}

	public void SaveFavorites(string file)
	{
		var favorites = _Flags.Where(kv => (kv.Value & GlobalSymbolFlags.IsFavorite) != 0).Select(kv => kv.Key).ToArray();

		// FileMode.Create replaces any existing file.
		using(var fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite))
		using(var writer = new BinaryWriter(fs))
		{
			writer.Write(Encoding.ASCII.GetBytes(_Magic));
			writer.Write(_Version);
			writer.Write(favorites.Length);
			foreach(var symbol in favorites)
			{
				var bytes = Encoding.UTF8.GetBytes(symbol ?? "");
				writer.Write(bytes.Length);
				writer.Write(bytes);
			}
		}
	}

	/// <summary>
	/// Stores only the filters whose value differs from the default the caller passes in.
	/// </summary>
	public class FileFilterState
    {
        public bool IsEmpty => _Values.Count == 0;

        public bool GetFilterState(string filter, bool defaultValue)
        {
            bool result;
            if (_Values.TryGetValue(filter ?? "", out result))
                return result;
            return defaultValue;
        }

        public void SetFilterState(string filter, bool newValue, bool defValue)
        {
            // Example: with default true, setting false stores false. Setting true again removes
            // the entry, so IsEmpty can turn true and Dispose drops the file's state.
            if (newValue != defValue)
                _Values[filter] = newValue;
            else
                _Values.Remove(filter);
        }

        /// <summary>
        /// The layout is a count, then for each filter a byte length, the UTF-8 bytes and an int32
        /// 1 or 0, mirroring Read.
        /// </summary>
        public void WriteTo(BinaryWriter writer)
        {
            var values = _Values.ToArray();
            writer.Write(values.Length);
            foreach (var kv in values)
            {
                var bytes = Encoding.UTF8.GetBytes(kv.Key ?? "");
                writer.Write(bytes.Length);
                writer.Write(bytes);
                writer.Write(kv.Value ? 1 : 0);
            }
        }

        public static FileFilterState Read(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var result = new FileFilterState();
            for (int i = 0; i < count; i++)
            {
                int nameSize = reader.ReadInt32();
                var nameBytes = reader.ReadBytes(nameSize);
                int flags = reader.ReadInt32();
                // Any nonzero value reads back as true.
                result._Values[Encoding.UTF8.GetString(nameBytes)] = flags != 0;
            }
            return result;
        }

        Dictionary<string, bool> _Values = new Dictionary<string, bool>();
    }

    /// <summary>
    /// Holds per-file filter overrides, keyed by file name together with scope.
    /// </summary>
    Dictionary<FileKey, FileFilterState> _AssociationData = new Dictionary<FileKey, FileFilterState>();

    /// <summary>
    /// Default struct equality compares both fields, so the same file name with a different scope
    /// gets its own entry.
    /// </summary>
    struct FileKey
    {
        public string FileName;
        public CodeArtifactType Scope;

        public FileKey(string fileName, CodeArtifactType scope)
        {
            FileName = fileName;
            Scope = scope;
        }
    }

    /// <summary>
    /// A null file name maps to the empty name, so all such calls share one entry.
    /// </summary>
    public FileFilterState GetOrCreateFileState(string file, CodeArtifactType type) => _AssociationData.GetOrInsertNew(new FileKey(file ?? "", type));
}
