using ZalmeZa.Documents;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// A part of a file that an AI request works on or quotes, kept by reference so that it
	/// survives edits: the file, the node (none for the whole file), how it is quoted, why it was
	/// added, whether it may be edited, and the steps of the session at which it was added and
	/// last edited.
	/// </summary>
	public struct PersistentScope
	{
		public DocumentPath FilePath;
		public VisitableNodeReference Node;
		public ReferencedNodeQuotingMode Mode;
		public PersistentScopeOrigin Origin;
		public int AddedAtStep;
		public int EditedAtStep;
		/// <summary>
		/// Set for a scope that is only quoted: the model may not edit it.
		/// </summary>
		public bool IsReadOnly;

		public PersistentScope(DocumentPath filePath, int addedAtStep, VisitableNodeReference node, ReferencedNodeQuotingMode mode)
		{
			FilePath = filePath;
			AddedAtStep = addedAtStep;
			EditedAtStep = addedAtStep;
			Node = node;
			Mode = mode;
			Origin = null;
			IsReadOnly = false;
		}

		public bool IsEntireFile => !Node.IsValid;

		/// <summary>
		/// The same scope in the file that the translator gives for its file.
		/// </summary>
		public PersistentScope WithPathTransformation(System.Func<DocumentPath, DocumentPath> translator)
		{
			var rv = this;
			rv.FilePath = translator(FilePath);
			return rv;
		}

		public DiscoveredSymbol ComputeKey()
		{
			return new DiscoveredSymbol(FilePath, Node);
		}

		/// <summary>
		/// The node's name, or the file name for a whole-file scope; null when there is no file.
		/// </summary>
		public override string ToString()
		{
			if (!IsEntireFile)
				return Node.ToString();
			return FilePath.IsValid ? System.IO.Path.GetFileName(FilePath.FullPath) : null;
		}
	}
}
