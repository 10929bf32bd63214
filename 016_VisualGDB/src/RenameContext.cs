using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The references that a rename found (PreviewChangesRequest.References, shown by RenamePreview):
/// grouped by the symbol they belong to (Results, each with its files), and the same references
/// listed per file in the order they stand in it (OccurencesInFile). The user unchecks the ones
/// to keep; references whose text is not the old name are never renamed.
/// </summary>
public class RenameContext
{
	public readonly List<ReferenceSource> Results = new List<ReferenceSource>();

	/// <summary>
	/// Every reference of a file, by line and column, across all groups.
	/// </summary>
	public readonly Dictionary<string, List<ReferenceEntry>> OccurencesInFile = new Dictionary<string, List<ReferenceEntry>>(StringComparer.InvariantCultureIgnoreCase);

	public RenameContext(IEnumerable<ReferenceSource> results)
	{
		foreach (var source in results)
		{
			Results.Add(source);
			foreach (var file in source.Files)
			{
				if (!OccurencesInFile.TryGetValue(file.Key, out var list))
					OccurencesInFile[file.Key] = list = new List<ReferenceEntry>();
				list.AddRange(file.Value);
			}
		}

		foreach (var list in OccurencesInFile.Values)
			list.Sort((a, b) => a.Location.Line != b.Location.Line ? a.Location.Line.CompareTo(b.Location.Line) : a.Location.Column.CompareTo(b.Location.Column));
	}

	/// <summary>
	/// The number of references whose text is not the old name (left as they are by the rename).
	/// </summary>
	public int UnclassifiedMatches()
	{
		int count = 0;
		foreach (var list in OccurencesInFile.Values)
			foreach (var entry in list)
				if (entry.IsNameMismatch)
					count++;
		return count;
	}

	/// <summary>
	/// Writes the new name over each checked reference whose text is the old name, into the text
	/// that the project reads for the file (an editor's unsaved text included), the way
	/// EditorContext.InsertLines writes a file; editors that have a changed file open reload it and
	/// the project parses it again.
	/// </summary>
	public void ApplyLocked(ProjectCodeSense codeSense, string newName)
	{
		codeSense.FlushUnsavedContents();
		foreach (var file in OccurencesInFile)
		{
			string path = file.Key;
			SourceText source = codeSense.ReadSourceText(path);
			string text = source?.Text ?? "";
			string newLine = text.Contains("\r\n") ? "\r\n" : "\n";
			string[] lines = text.Split(new[] { newLine }, StringSplitOptions.None);
			bool changed = false;

			// From the last reference back to the first, so that a longer or shorter name does not
			// move the columns of the references before it on the same line.
			for (int i = file.Value.Count - 1; i >= 0; i--)
			{
				var entry = file.Value[i];
				if (!entry.IsChecked || entry.IsNameMismatch)
					continue;
				string line = lines[entry.Location.Line];
				lines[entry.Location.Line] = line.Substring(0, entry.Location.Column) + newName + line.Substring(entry.Location.Column + entry.Location.Length);
				changed = true;
			}

			if (!changed)
				continue;

			File.WriteAllText(path, string.Join(newLine, lines), new System.Text.UTF8Encoding(source?.HasBom ?? false));
			foreach (var editor in codeSense.ActiveFilesSnapshot)
				if (StringComparer.InvariantCultureIgnoreCase.Equals(editor.FilePath, path))
				{
					editor.Document.Update(UpdateKinds.Full);
					codeSense.OnSourceFileChanged(editor);
				}
		}
	}

	/// <summary>
	/// The editor's mark on a reference shown in the preview (the preview's own marker handle).
	/// </summary>
	public abstract class ReferenceMarker
	{
	}

	/// <summary>
	/// Where a reference stands: its 0-based line and column, the length of the name there and the
	/// text of the whole line (what the preview lists).
	/// </summary>
	public struct ReferenceLocation
	{
		public int Line;
		public int Column;
		public int Length;
		public string Text;
	}

	/// <summary>
	/// One reference: checked for renaming until the user unchecks it; IsNameMismatch when its
	/// text is not the old name.
	/// </summary>
	public class ReferenceEntry
	{
		public readonly ReferenceLocation Location;
		public readonly bool IsNameMismatch;
		public bool IsChecked = true;
		public ReferenceMarker Marker;

		public ReferenceEntry(ReferenceLocation location, bool isNameMismatch)
		{
			Location = location;
			IsNameMismatch = isNameMismatch;
		}
	}

	/// <summary>
	/// A group of references: its name, its kind (the symbol's kind, or SymbolKind.Declaration or
	/// SymbolKind.Reference for the declarations and uses of the renamed symbol) and its references
	/// by file.
	/// </summary>
	public class ReferenceSource
	{
		public readonly string Name;
		public readonly SymbolKind Kind;
		public readonly Dictionary<string, List<ReferenceEntry>> Files = new Dictionary<string, List<ReferenceEntry>>(StringComparer.InvariantCultureIgnoreCase);

		public ReferenceSource(string name, SymbolKind kind)
		{
			Name = name;
			Kind = kind;
		}
	}
}
