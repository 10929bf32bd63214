using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The project files' texts where no editor holds them (the command-line runner, tests): each
/// file is edited on disk through one context, read again once it was changed outside it.
/// </summary>
public class FileDocumentServices : IDocumentServices
{
	readonly Dictionary<string, ParseContext2> _Contexts = new Dictionary<string, ParseContext2>(StringComparer.OrdinalIgnoreCase);

	public ParseContext2 GetParseContext(FileLocation location, bool create)
	{
		string path = Path.GetFullPath(location.Path);
		if (_Contexts.TryGetValue(path, out var context) && context.IsValid)
			return context;

		context?.Close();
		if (!File.Exists(path) && !create)
			return null;
		return _Contexts[path] = new ParseContext2(path, create);
	}

	public OpenDocumentState GetOpenDocument(FileLocation location) => null;
}
