using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;

/// <summary>
/// The IDE package's store of the user's preferences: one object of each preferences type, read
/// from an XML file of its own in the store's folder (defaults when there is none or it cannot be
/// read) and written back when it was handed out for a change. It is the registry that the
/// package hands to the portable tool windows (IServiceRegistry; they take their preference
/// chunks through IChunkFactory) and the typed preferences of the package's own parts
/// (IDiagnostics). All who ask for one type share the same object.
/// </summary>
public class PreferenceStore : IDiagnostics, IServiceRegistry, IChunkFactory
{
	readonly string _Directory;
	readonly Dictionary<Type, object> _Entries = new Dictionary<Type, object>();

	public PreferenceStore(string directory)
	{
		_Directory = directory;
	}

	Entry<T> GetEntry<T>() where T : class, new()
	{
		lock (_Entries)
		{
			if (!_Entries.TryGetValue(typeof(T), out object entry))
				_Entries[typeof(T)] = entry = new Entry<T>(Path.Combine(_Directory, typeof(T).FullName + ".xml"));
			return (Entry<T>)entry;
		}
	}

	public PreferencesBase<T> b<T>() where T : class, new() => GetEntry<T>();

	public IWritableValueSource<TChunk> CreateChunk<TChunk>() where TChunk : class, new() => GetEntry<TChunk>();

	/// <summary>
	/// Fetch (or BeginEditing) hands out the preferences for a change; Refresh (or SaveIfModified)
	/// then writes them. Reset tells the listeners that they changed.
	/// </summary>
	class Entry<T> : IWritableValueSource<T>, PreferencesBase<T> where T : class, new()
	{
		readonly string _File;
		T _Value;
		int _Version;
		bool _Modified;

		public event ArgsEventHandler<IValueSource<T>, ValueChangedEventArgs<T>> Changed;

		public Entry(string file)
		{
			_File = file;
		}

		public T Current
		{
			get
			{
				if (_Value == null)
					_Value = Load();
				return _Value;
			}
		}

		T Load()
		{
			try
			{
				if (File.Exists(_File))
					return XmlTools.LoadObject<T>(_File) ?? new T();
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot read " + _File);
			}
			return new T();
		}

		public int Version => _Version;

		public T CurrentPreferences => Current;

		public T Fetch()
		{
			_Modified = true;
			return Current;
		}

		public T BeginEditing() => Fetch();

		public void Reset()
		{
			_Modified = true;
			_Version++;
			Changed?.Invoke(this, new ValueChangedEventArgs<T>(_Value, _Version));
		}

		public void Refresh()
		{
			if (!_Modified || _Value == null)
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(_File));
			XmlTools.SaveObject(_Value, _File);
			_Modified = false;
		}

		public void SaveIfModified() => Refresh();
	}
}
