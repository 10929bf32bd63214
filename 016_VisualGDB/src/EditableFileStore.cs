using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.ProjectSystems.BaseTypes;
using ZalmeZa.Documents;

/// <summary>
/// The package's store of the documents that its own projects open and edit (the project files,
/// CMake files and makefiles of the projects it loads itself): one handle per document, shared by
/// the projects that ask for it. The projects register themselves with the documents they claim;
/// a handle is kept while its document is open and some registered project claims it.
/// </summary>
internal class EditableFileStore
{
	readonly DocumentSourceBase _DocumentManager;
	readonly ILogger _Log;
	readonly object _Lock = new object();
	readonly List<IEditableFileOwner> _Owners = new List<IEditableFileOwner>();
	HashSet<CanonicalDocumentPath> _ClaimedFiles = new HashSet<CanonicalDocumentPath>();
	readonly Dictionary<CanonicalDocumentPath, EditableDocumentHandle> _Documents = new Dictionary<CanonicalDocumentPath, EditableDocumentHandle>();
	readonly Dictionary<CanonicalDocumentPath, EditableTextHandle> _Texts = new Dictionary<CanonicalDocumentPath, EditableTextHandle>();

	public EditableFileStore(DocumentSourceBase documentManager, ILogger log)
	{
		_DocumentManager = documentManager;
		_Log = log;
	}

	/// <summary>
	/// Adds a project (register) or takes it away; either way the claimed documents are counted
	/// again.
	/// </summary>
	public void RegisterProject(IEditableFileOwner project, bool register)
	{
		lock (_Lock)
		{
			if (register)
			{
				if (!_Owners.Contains(project))
					_Owners.Add(project);
			}
			else
				_Owners.Remove(project);
		}

		RefreshFileAccess();
	}

	/// <summary>
	/// Whether a registered project claims the document.
	/// </summary>
	public bool IsClaimed(DocumentPath path)
	{
		lock (_Lock)
			return _ClaimedFiles.Contains(CanonicalDocumentPath.Make(path));
	}

	/// <summary>
	/// The handle of the open document: the one handed out before while the IDE still has that
	/// document open, else a new one on the document that open opens.
	/// </summary>
	public EditableDocumentHandle GetDocument(DocumentPath path, Func<IDocumentHandle> open)
	{
		var key = CanonicalDocumentPath.Make(path);
		lock (_Lock)
		{
			if (_Documents.TryGetValue(key, out var handle) && IsOpen(handle.Document))
				return handle;
		}

		var document = open()?.Document ?? throw new Exception("Failed to open " + path);
		lock (_Lock)
		{
			var handle = new EditableDocumentHandle(path, document, _ClaimedFiles.Contains(key));
			_Documents[key] = handle;
			return handle;
		}
	}

	/// <summary>
	/// The text of the document for editing: read with readText while no editor has it open
	/// (isOpen tells), else taken from the editor.
	/// </summary>
	public EditableTextHandle GetEditableText(DocumentPath path, Func<string> readText, Func<bool> isOpen)
	{
		var key = CanonicalDocumentPath.Make(path);
		lock (_Lock)
		{
			if (!_Texts.TryGetValue(key, out var handle))
				_Texts[key] = handle = new EditableTextHandle(path, readText, isOpen);
			handle.IsClaimed = _ClaimedFiles.Contains(key);
			return handle;
		}
	}

	/// <summary>
	/// Counts the documents that the registered projects claim again, and drops the handles of the
	/// documents that the IDE has closed since.
	/// </summary>
	public void RefreshFileAccess()
	{
		lock (_Lock)
		{
			_ClaimedFiles = new HashSet<CanonicalDocumentPath>(_Owners.SelectMany(o => o.CanonicalFilePaths ?? new CanonicalDocumentPath[0]));
			foreach (var key in _Documents.Where(d => !IsOpen(d.Value.Document)).Select(d => d.Key).ToArray())
				_Documents.Remove(key);
			foreach (var pair in _Documents)
				pair.Value.IsClaimed = _ClaimedFiles.Contains(pair.Key);
			foreach (var pair in _Texts)
				pair.Value.IsClaimed = _ClaimedFiles.Contains(pair.Key);
		}

		if (_Log?.IsActive == true)
			_Log.Log($"Editable files: {_Owners.Count} projects claim {_ClaimedFiles.Count} documents, {_Documents.Count} open");
	}

	bool IsOpen(DocumentBase document) => _DocumentManager?.Documents?.Contains(document) ?? true;
}
