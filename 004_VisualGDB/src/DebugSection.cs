using System;

/// <summary>
/// A debug section of a DwarfReader, read into memory on first use. While a lifetime from Lock is
/// held the contents stay loaded; once the last one ends they are dropped, unless the section
/// is kept loaded always.
/// </summary>
public class DebugSection : IDisposable
{
	readonly ElfBase _File;
	readonly string _Name;
	readonly bool _KeepLoaded;
	ElfBase.ElfSectionStream _Stream;
	bool _Loaded;
	int _Locks;

	public DebugSection(ElfBase file, string name, bool keepLoaded)
	{
		_File = file;
		_Name = name;
		_KeepLoaded = keepLoaded;
	}

	public string Name => _Name;

	/// <summary>
	/// The section's contents; null when the file has no such section, or an exception when it is
	/// required.
	/// </summary>
	public ElfBase.ElfSectionStream Open(bool required)
	{
		if (!_Loaded)
		{
			_Stream = _File.OpenSectionStream(_Name, false);
			_Loaded = true;
		}
		if (_Stream == null && required)
			throw new Exception("Missing " + _Name + " section in " + (_File.Path ?? "the ELF file"));
		return _Stream;
	}

	public IDisposable Lock()
	{
		_Locks++;
		return new ActionDisposable(() =>
		{
			if (--_Locks == 0 && !_KeepLoaded)
				Unload();
		});
	}

	void Unload()
	{
		_Stream?.Dispose();
		_Stream = null;
		_Loaded = false;
	}

	public void Dispose()
	{
		Unload();
	}
}
