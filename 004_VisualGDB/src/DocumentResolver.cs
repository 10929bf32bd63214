/*
 * Maps debugger document paths to compact integer IDs and unique display names for frames in a
 * stopped execution state. RebindDocumentIndexes registers each frame's path through Internalize
 * and overwrites the frame's File with an encoded index. CollectSourceLocations, GetPathAt and
 * GetNameAt later decode that index back to an entry. Entries are only ever appended, and all of
 * them are shared under m_Sync, so an issued index keeps pointing at the same document.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class DocumentResolver : IDebugSymbolFileContext
{
	readonly UiDispatcher m_Host;

	public DocumentResolver(UiDispatcher host)
	{
		m_Host = host;
	}

	/// <summary>
	/// Each entry is keyed by its path and by its unique name, and sits in m_FileList at position
	/// Index.
	/// </summary>
	readonly Dictionary<ZalmeZa.Documents.DocumentPath, DocumentEntry> m_KnownPaths = new Dictionary<ZalmeZa.Documents.DocumentPath, DocumentEntry>();
	readonly Dictionary<string, DocumentEntry> m_KnownFileNames = new Dictionary<string, DocumentEntry>();
	readonly List<DocumentEntry> m_FileList = new List<DocumentEntry>();

	readonly object m_Sync = new object();

	public string GetDisplayName(ZalmeZa.Documents.DocumentPath path)
	{
		lock (m_Sync)
		{
			if (m_KnownPaths.TryGetValue(path, out var file))
				return file.Name;
		}

		return path.FileName;
	}

	public string TryGetNameAt(int fileID)
	{
		lock (m_Sync)
			return m_FileList.TryGet(DecodeIndex(fileID) ?? -1)?.Name;
	}

	private DocumentEntry Internalize(ZalmeZa.Documents.DocumentPath path)
	{
		lock (m_Sync)
		{
			if (m_KnownPaths.TryGetValue(path, out var entry))
				return entry;

			var fileName = path.FileName;
			// On a name clash the suffix counts up from 2: NameWithoutExtension + "-2" +
			// Extension, then "-3", until no entry uses the name.
			var renameCounter = 2;

			while (m_KnownFileNames.ContainsKey(fileName))
			{
				var noext = path.NameWithoutExtension;
				var ext = path.Extension;

				fileName = $"{noext}-{renameCounter++}{ext}";
			}

			entry = new DocumentEntry(path, m_FileList.Count, fileName);

			m_KnownPaths[path] = entry;
			m_KnownFileNames[fileName] = entry;
			m_FileList.Add(entry);
			return entry;
		}
	}

	public ZalmeZa.Documents.DocumentPath GetPathByName(string name)
	{
		lock (m_Sync)
		{
			// An empty name resolves only when exactly one document is known. Otherwise, as for an
			// unknown name, the default path is returned.
			if (string.IsNullOrEmpty(name))
			{
				if (m_KnownFileNames.Count == 1)
					return m_KnownFileNames.First().Value.Path;
			}
			else if (m_KnownFileNames.TryGetValue(name, out var file))
				return file.Path;

			return default;
		}
	}

	/// <summary>
	/// Complement turns index 0 into -1 and 3 into -4, so encoded IDs are negative. DecodeIndex
	/// maps -4 back to 3 and gives null for any non-negative ID.
	/// </summary>
	public static int EncodeIndex(int index) => ~index;

	public static int? DecodeIndex(int fileID)
	{
		if (fileID < 0)
			return ~fileID;
		return null;
	}

	public void EnsureRegistered(ZalmeZa.Documents.DocumentPath path)
	{
		Internalize(path);
	}

	internal void RegisterScopes(IEnumerable<ZalmeZa.Parsing.SemanticOutline.PersistentScope> knownScopes)
	{
		// Requires the host dispatcher's thread, as checked by VerifyAccess; a null list registers
		// nothing.
		m_Host.VerifyAccess();

		foreach (var scope in knownScopes ?? new ZalmeZa.Parsing.SemanticOutline.PersistentScope[0])
			Internalize(scope.FilePath);
	}

	public void CollectSourceLocations(NodeInfo.ExecutionState dap, HashSet<ZalmeZa.Debugging.DebuggerSourceLocation> outLocations, bool topFrameOnly)
	{
		NodeInfo.ThreadDetails[] frames;

		// Only the frame at dap.StoppedThreadIndex and its first sub-frame are used; an out-of-range dap.StoppedThreadIndex adds
		// nothing.
		if (topFrameOnly)
		{
			var current = dap.StoppedThreadIndex;
			if (dap.Threads == null || current < 0 || current >= dap.Threads.Length)
				return;

			frames = new[] { dap.Threads[current] };
		}
		else
			frames = dap.Threads ?? new NodeInfo.ThreadDetails[0];

		foreach (var frame in frames)
		{
			var subFrames = topFrameOnly ? frame.Frames?.Take(1) : frame.Frames;

			foreach (var subFrame in subFrames ?? new NodeInfo.FrameDetails[0])
			{
				var fileID = DecodeIndex(subFrame.File);
				DocumentEntry file = null;

				if (fileID != null && fileID >= 0)
				{
					lock (m_Sync)
						if (fileID.Value < m_FileList.Count)
							file = m_FileList[fileID.Value];
				}

				if (file != null)
					outLocations.Add(new ZalmeZa.Debugging.DebuggerSourceLocation(file.Path, subFrame.Line + 1));
			}
		}
	}

	/// <summary>
	/// Rewrites each frame's File in place from a fileTable ID to an encoded index, so it must run
	/// before frames are resolved here. Frames whose path is not valid are left as they are. Each
	/// frame line is also marked on its entry for HasLineBreakpoint.
	/// </summary>
	public void RebindDocumentIndexes(NodeInfo.ExecutionState dap, ISourceFileTable fileTable)
	{
		foreach (var thread in dap.Threads ?? new NodeInfo.ThreadDetails[0])
		{
			if (thread.Frames != null)
				for (var i = 0; i < thread.Frames.Length; i++)
				{
					var path = fileTable.GetPathAt(thread.Frames[i].File);
					if (path.IsValid)
					{
						var entry = Internalize(path);
						entry.AddMarkedLine(thread.Frames[i].Line);
						thread.Frames[i].File = EncodeIndex(entry.Index);
					}
				}
		}
	}

	/// <summary>
	/// Hands this resolver to the serializer as its file context, then wraps the JSON in a fenced
	/// block under a heading line.
	/// </summary>
	public string BuildDebuggerStatePrompt(GDBExecutionState request)
	{
		var sw = new DebugStateSerializer.StopEventSerializer();
		sw.WriteStopEvent(request, this);
		var state = sw.GetOutput();

		return "\nBelow is the most recent debugger state:\n```json\n" + state + "\n```\n\n";
	}

	public ZalmeZa.Documents.DocumentPath GetPathAt(int fileID)
	{
		var i = DecodeIndex(fileID);
		lock (m_Sync)
			return m_FileList.TryGet(i ?? -1)?.Path ?? default;
	}

	public string GetNameAt(int fileID)
	{
		var i = DecodeIndex(fileID);
		lock (m_Sync)
			return m_FileList.TryGet(i ?? -1)?.Name ?? null;
	}

	/// <summary>
	/// True only for a line marked by RebindDocumentIndexes, compared with raw frame lines rather
	/// than the +1 lines of CollectSourceLocations.
	/// </summary>
	public bool HasLineBreakpoint(ZalmeZa.Documents.DocumentPath path, int size)
	{
		lock (m_Sync)
		{
			if (m_KnownPaths.TryGetValue(path, out var f))
				return f.ContainsLine(size);
		}

		return false;
	}

	public class DocumentEntry
	{
		public readonly ZalmeZa.Documents.DocumentPath Path;
		public readonly int Index;
		public readonly string Name;

		public DocumentEntry(ZalmeZa.Documents.DocumentPath fullPath, int index, string name)
		{
			Path = fullPath;
			Index = index;
			Name = name;
		}

		public override string ToString()
		{
			return Name;
		}

		readonly HashSet<int> m_UsedLines = new HashSet<int>();

		internal void AddMarkedLine(int line)
		{
			m_UsedLines.Add(line);
		}

		public bool ContainsLine(int line)
		{
			return m_UsedLines.Contains(line);
		}
	}
}
