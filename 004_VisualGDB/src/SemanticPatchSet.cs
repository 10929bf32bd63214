/*
 * Gathers the parts of a semantic patch: labelled reference documents, requested scopes, and text
 * edits grouped by file path. Every array getter builds a new array on each call, so later
 * additions never show up in an array already returned.
 */
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.Linq;

public class SemanticPatchSet : EventContext
{
	/// <summary>
	/// Entries keep the order they were added in, duplicates included.
	/// </summary>
	public struct ReferenceEntry
	{
		public Document Reference;
		public string Label;
	}

	readonly List<ReferenceEntry> _references = new List<ReferenceEntry>();
	readonly List<PersistentScope> _requestedScopes = new List<PersistentScope>();

	/// <summary>
	/// Returns a copy, so callers cannot change the requested scopes.
	/// </summary>
	public PersistentScope[] Scopes => _requestedScopes.ToArray();

	public void AddScope(PersistentScope scope) => _requestedScopes.Add(scope);

	public void AddReference(Document reference, string label) => _references.Add(new ReferenceEntry { Reference = reference, Label = label });

	public ReferenceEntry[] References => _references.ToArray();

	public class FileEditSet
	{
		public readonly DocumentPath Path;
		public CoarseTextEdit[] Edits => editList.ToArray();
		protected readonly List<CoarseTextEdit> editList = new List<CoarseTextEdit>();
		public FileEditSet(DocumentPath file) => Path = file;
	}
	/// <summary>
	/// Only this subclass appends, so callers holding a FileEditSet can read its edits but cannot
	/// add to them.
	/// </summary>
	private class FileEditAccumulator : FileEditSet
	{
		public FileEditAccumulator(DocumentPath file) : base(file) { }
		internal void Append(CoarseTextEdit edit) => editList.Add(edit);
	}
	/// <summary>
	/// Keyed by each edit's File, with one accumulator for each distinct path.
	/// </summary>
	Dictionary<DocumentPath, FileEditAccumulator> _index = new Dictionary<DocumentPath, FileEditAccumulator>();

	public FileEditSet[] FileEdits => _index.Values.Select(i => (FileEditSet)i).ToArray();
	/// <summary>
	/// Groups edits by file. Within each file, they stay in the order they were added.
	/// </summary>
	public void AddEdit(CoarseTextEdit edit) => _index.GetOrInsert(edit.File, f => new FileEditAccumulator(f)).Append(edit);
}
