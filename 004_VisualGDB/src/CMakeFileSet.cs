using System.Collections.Generic;
using Dravidor.PropertyEngine;

/// <summary>
/// The CMake files that a synchronization of an imported project reads and edits outside of a
/// loaded project: one CMakeDocument a path, read again when its text changed.
/// </summary>
public class CMakeFileSet : IStatementFactory<CMakeStatement, BuildRequest>
{
	readonly FileDocumentServices _Services = new FileDocumentServices();
	readonly Dictionary<string, CMakeDocument> _Documents = new Dictionary<string, CMakeDocument>(System.StringComparer.InvariantCultureIgnoreCase);

	public CMakeDocument Load(string path)
	{
		if (_Documents.TryGetValue(path, out var document))
			document.Synchronize();
		else
			_Documents[path] = document = new CMakeDocument(_Services, new FileLocation(path));
		return document;
	}

	public IStatementList<CMakeStatement, BuildRequest> CreateStatement(string path) => Load(path);
}
