using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Renames the symbol at the caret of an editor (CppEditorAdapter's Rename command, after
/// RenameWindow asked for the new name): the references of the entities named there, as the code
/// sense finds them, each where its offset points. Renaming in the current file only edits its
/// editor at once (one undo step); renaming in all files shows the changes in the IDE's preview
/// first (RenamePreview), which writes the checked ones. A reference whose text is not the old
/// name is listed but never renamed.
/// </summary>
public static class SymbolRenamer
{
	public static void Rename(EditorContext file, EditorSession editor, EditorContext.RenameTarget target, SourceCoordinates position, string newName, bool currentFileOnly)
	{
		file.CodeSense.FlushUnsavedContents();
		EntityReferences[] entities = file.FindReferences(position, Lexer2.TokenType.Identifier, null, true, ReferenceFilter.None, default(FindOptions), true, EditorContext.ReferenceMode.Default);
		if (entities == null || entities.Length == 0)
			throw new Exception("Cannot find the references of " + target.Name);

		var context = new RenameContext(CollectReferences(file, entities, target.Name, currentFileOnly));
		if (currentFileOnly)
		{
			List<RenameContext.ReferenceEntry> entries;
			if (!context.OccurencesInFile.TryGetValue(file.FilePath, out entries))
				return;
			var edits = entries.Where(e => !e.IsNameMismatch)
				.Select(e => new TextChange(SourceRange.MakeSingleLine(e.Location.Line, e.Location.Column, e.Location.Column + e.Location.Length), newName, TextChange.LineEndingMode.Original))
				.ToList();
			CodeFormatter.ApplyChangeSet(editor, edits, null, "Rename " + target.Name);
			return;
		}

		file.CodeSense.Host.Services.PreviewChangesInteractively(new PreviewChangesRequest
		{
			OldUserFriendlyName = entities[0].UserFriendlyName ?? target.Name,
			OldShortName = target.Name,
			NewShortName = newName,
			References = context,
			Backend = file,
		});
	}

	/// <summary>
	/// One group per entity, with its references by file; a reference that several entities share
	/// is listed once.
	/// </summary>
	static IEnumerable<RenameContext.ReferenceSource> CollectReferences(EditorContext file, EntityReferences[] entities, string oldName, bool currentFileOnly)
	{
		var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		var texts = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
		foreach (EntityReferences entity in entities)
		{
			var source = new RenameContext.ReferenceSource(entity.UserFriendlyName ?? oldName, entity.Entity.Kind);
			foreach (CppSession.IncludeEntry reference in entity.References ?? new CppSession.IncludeEntry[0])
			{
				if (reference.File == null)
					continue;
				if (currentFileOnly && !StringComparer.InvariantCultureIgnoreCase.Equals(reference.File, file.FilePath))
					continue;

				SourceRange range = file.CodeSense.GetSourceRangeForOffset(reference.File, reference.Line);
				if (!range.IsValid)
					continue;
				int line = range.InclusiveStart.Line, column = range.InclusiveStart.CharOffset;
				if (!seen.Add(reference.File + ":" + line + ":" + column))
					continue;

				string[] lines;
				if (!texts.TryGetValue(reference.File, out lines))
					texts[reference.File] = lines = (file.CodeSense.ReadSourceText(reference.File)?.Text ?? "").Replace("\r\n", "\n").Split('\n');
				string text = line < lines.Length ? lines[line] : "";
				bool matches = column + oldName.Length <= text.Length && string.CompareOrdinal(text, column, oldName, 0, oldName.Length) == 0;

				List<RenameContext.ReferenceEntry> list;
				if (!source.Files.TryGetValue(reference.File, out list))
					source.Files[reference.File] = list = new List<RenameContext.ReferenceEntry>();
				list.Add(new RenameContext.ReferenceEntry(new RenameContext.ReferenceLocation { Line = line, Column = column, Length = matches ? oldName.Length : 0, Text = text }, !matches));
			}
			if (source.Files.Count != 0)
				yield return source;
		}
	}
}
