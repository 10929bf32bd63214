/*
 * Keeps one editable file object per file location in a project. The supplied factory builds each
 * file on its first request, and each later request resynchronizes the file before returning it.
 * Paths reach a location through the project's browse settings, and the cache also acts as a
 * statement factory that returns the whole file for a path.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class EditableFileCache<_FileType, _Statement, _NewStatementArgs> : IDisposable, IStatementFactory<_Statement, _NewStatementArgs>
	where _FileType : IStatementList<_Statement, _NewStatementArgs>
	where _Statement : ComponentReference
{
	readonly IProjectContext _Project;
	readonly Thread _OwnerThread;
	readonly Func<IQueryBuilder, FileLocation, _FileType> _FileFactory;
	Dictionary<FileLocation, _FileType> _Files = new Dictionary<FileLocation, _FileType>();

	public EditableFileCache(IProjectContext Project, Func<IQueryBuilder, FileLocation, _FileType> FileFactory)
	{
		_Project = Project;
		_OwnerThread = Thread.CurrentThread;
		_FileFactory = FileFactory;
	}

	public _FileType GetFileByPath(string Path) => GetFile(_Project.GetBrowseSettings(Path));

	public _FileType GetFile(BrowseSettings Settings)
	{
		// Only the thread that constructed the cache may look files up.
		if (Thread.CurrentThread != _OwnerThread)
			throw new Exception("Editable file cache should only be used from the GUI thread");

		FileLocation location = Settings.GetLocation();
		if (_Files.TryGetValue(location, out var file) && file != null)
		{
			file.Synchronize();
			return file;
		}

		// A newly built file is stored and returned without a Synchronize call, and a null entry
		// is overwritten here.
		return _Files[location] = _FileFactory(_Project.QueryBuilder, location);
	}

	public void Dispose()
	{
		foreach (var file in _Files.Values)
			if (file != null)
				file.Dispose();
	}

	IStatementList<_Statement, _NewStatementArgs> IStatementFactory<_Statement, _NewStatementArgs>.CreateStatement(string Path) => GetFileByPath(Path);
}
