using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// Makes the snippets that an AI step sends (AIEditSession.StartEdit) from the step's edit
/// targets: one snippet per target file that a scope names, quoted whole, under the target's name,
/// with the target as its source. A file that cannot be read is left out and its error goes to the
/// error handler.
/// </summary>
public class EditScope : IDisposable
{
	readonly AIEngine _Host;
	readonly EditTarget[] _Targets;
	readonly Func<DocumentPath, string[]> _ReadLines;
	readonly Action<Exception> _OnError;
	readonly CodeMergingStrategy _MergingStrategy;
	readonly List<Document> _Documents = new List<Document>();

	/// <param name="readLines">Reads a file's lines (null: from the disk).</param>
	public EditScope(AIEngine host, EditTarget[] targets, Func<DocumentPath, string[]> readLines, Action<Exception> onError, CodeMergingStrategy mergingStrategy)
	{
		_Host = host;
		_Targets = targets ?? new EditTarget[0];
		_ReadLines = readLines ?? (p => File.ReadAllLines(p.FullPath));
		_OnError = onError;
		_MergingStrategy = mergingStrategy;
	}

	/// <summary>
	/// The snippets of the files that the scopes name, in the order of the targets.
	/// </summary>
	public BuildResult Build(CodeMergingStrategy mergingStrategy, PersistentScope[] scopes)
	{
		var files = new HashSet<DocumentPath>((scopes ?? new PersistentScope[0]).Select(s => s.FilePath).Where(p => p.IsValid));
		foreach (var target in _Targets)
		{
			if (!files.Contains(target.Path) || _Documents.Any(d => d.Source.Path == target.Path))
				continue;

			try
			{
				_Documents.Add(new Document
				{
					FileName = target.Name ?? target.Path.FileName,
					Language = GetLanguage(target.Path.FileName),
					Lines = _ReadLines(target.Path),
					Source = new SnippetSource(target.Path, target.IsWritable, target.Generation, target),
				});
			}
			catch (Exception ex)
			{
				_OnError?.Invoke(ex);
			}
		}

		return new BuildResult(_Documents.ToArray(), mergingStrategy ?? _MergingStrategy);
	}

	/// <summary>
	/// The language tag that a file's snippet is fenced with (empty when the extension names
	/// none).
	/// </summary>
	static string GetLanguage(string fileName)
	{
		if (string.Equals(fileName, "CMakeLists.txt", StringComparison.OrdinalIgnoreCase))
			return "cmake";
		switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
		{
			case ".c":
			case ".h":
				return "c";
			case ".cpp":
			case ".cc":
			case ".cxx":
			case ".hpp":
			case ".hxx":
				return "cpp";
			case ".cmake":
				return "cmake";
			case ".s":
			case ".asm":
				return "asm";
			case ".py":
				return "python";
			case ".cs":
				return "cs";
			default:
				return "";
		}
	}

	public void Dispose()
	{
		_Documents.Clear();
	}

	public class BuildResult
	{
		public readonly Document[] Documents;

		/// <summary>
		/// The strategy that the reply to the snippets is merged with.
		/// </summary>
		public readonly CodeMergingStrategy MergingStrategy;

		public BuildResult(Document[] documents, CodeMergingStrategy mergingStrategy)
		{
			Documents = documents;
			MergingStrategy = mergingStrategy;
		}
	}
}
