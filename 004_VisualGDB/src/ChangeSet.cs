using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The changes between two versions of one text, line by line. A run of lines that was inserted,
/// removed or replaced by a different number of lines is one LineChange; a run replaced line for
/// line gives one ChangeGroup per line pair, holding the changed characters of that line.
/// </summary>
public class ChangeSet
{
	public readonly string[] OldLines, NewLines;
	public readonly Change[] Changes;

	/// <summary>
	/// Raised when the changes are approved or reverted (the flag is true for a revert).
	/// </summary>
	public event Action<Change[], bool> ChangesCompleted;

	public ChangeSet(string oldText, string newText)
	{
		OldLines = SplitLines(oldText);
		NewLines = SplitLines(newText);
		Changes = ComputeChanges().ToArray();
	}

	static string[] SplitLines(string text) => (text ?? "").Replace("\r\n", "\n").Split('\n');

	IEnumerable<Change> ComputeChanges()
	{
		int prefix = 0;
		while (prefix < OldLines.Length && prefix < NewLines.Length && OldLines[prefix] == NewLines[prefix])
			prefix++;
		int suffix = 0;
		while (suffix < OldLines.Length - prefix && suffix < NewLines.Length - prefix && OldLines[OldLines.Length - 1 - suffix] == NewLines[NewLines.Length - 1 - suffix])
			suffix++;

		int oldCount = OldLines.Length - prefix - suffix, newCount = NewLines.Length - prefix - suffix;
		// Longest common subsequence of the lines between the common head and tail.
		var lcs = new int[oldCount + 1, newCount + 1];
		for (int i = oldCount - 1; i >= 0; i--)
			for (int j = newCount - 1; j >= 0; j--)
				lcs[i, j] = OldLines[prefix + i] == NewLines[prefix + j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

		int oi = 0, ni = 0, runOld = 0, runNew = 0;
		while (oi < oldCount || ni < newCount)
		{
			if (oi < oldCount && ni < newCount && OldLines[prefix + oi] == NewLines[prefix + ni])
			{
				foreach (var c in MakeRun(prefix + runOld, prefix + oi, prefix + runNew, prefix + ni))
					yield return c;
				oi++;
				ni++;
				runOld = oi;
				runNew = ni;
			}
			else if (ni < newCount && (oi == oldCount || lcs[oi, ni + 1] >= lcs[oi + 1, ni]))
				ni++;
			else
				oi++;
		}
		foreach (var c in MakeRun(prefix + runOld, prefix + oldCount, prefix + runNew, prefix + newCount))
			yield return c;
	}

	IEnumerable<Change> MakeRun(int oldStart, int oldEnd, int newStart, int newEnd)
	{
		if (oldStart == oldEnd && newStart == newEnd)
			yield break;

		// Lines replaced one for one are compared character by character.
		if (oldEnd - oldStart == newEnd - newStart)
		{
			for (int i = 0; i < oldEnd - oldStart; i++)
				yield return new ChangeGroup(this, oldStart + i, newStart + i);
		}
		else
			yield return new LineChange(this, new LineSpan { OldStart = oldStart, OldEnd = oldEnd, NewStart = newStart, NewEnd = newEnd });
	}

	/// <summary>
	/// The text of the range in the old or the new version, one string per line; a single-line
	/// range gives the characters between its ends.
	/// </summary>
	public string[] GetText(SourceRange range, bool oldVersion)
	{
		var lines = oldVersion ? OldLines : NewLines;
		int start = Math.Max(0, range.InclusiveStart.Line);
		if (range.InclusiveStart.Line == range.ExclusiveEnd.Line)
		{
			if (start >= lines.Length)
				return new string[0];
			var line = lines[start];
			int from = Math.Min(line.Length, range.InclusiveStart.CharOffset), to = Math.Min(line.Length, Math.Max(from, range.ExclusiveEnd.CharOffset));
			return new[] { line.Substring(from, to - from) };
		}
		int end = Math.Min(lines.Length, range.ExclusiveEnd.Line);
		return lines.Skip(start).Take(Math.Max(0, end - start)).ToArray();
	}

	/// <summary>
	/// One edit of the old text toward the new one: the range of the old text (lines and columns as
	/// OldLines numbers them) and the text that replaces it, lines ended by "\n".
	/// </summary>
	public struct BufferEdit
	{
		public SourceRange Range;
		public string Text;
		public ModificationKind Kind;
	}

	/// <summary>
	/// The edits that turn the old text into the new one, in the order of the text and without
	/// overlaps, so that an editor can apply them all against one snapshot of the old text. A run
	/// of lines is replaced up to the start of the line after it; a run that reaches the end of
	/// the text is replaced from the end of the line before it (or from the start of the text).
	/// </summary>
	public BufferEdit[] GetChanges()
	{
		var result = new List<BufferEdit>();
		foreach (var change in Changes)
		{
			if (change is LineChange lineChange)
			{
				var span = lineChange.Lines;
				var newLines = NewLines.Skip(span.NewStart).Take(span.NewEnd - span.NewStart).ToArray();
				SourceRange range;
				string text;
				if (span.OldEnd < OldLines.Length)
				{
					range = SourceRange.Make(span.OldStart, 0, span.OldEnd, 0);
					text = string.Concat(newLines.Select(l => l + "\n"));
				}
				else if (span.OldStart > 0)
				{
					range = SourceRange.Make(span.OldStart - 1, OldLines[span.OldStart - 1].Length, OldLines.Length - 1, OldLines[OldLines.Length - 1].Length);
					text = string.Concat(newLines.Select(l => "\n" + l));
				}
				else
				{
					range = SourceRange.Make(0, 0, OldLines.Length - 1, OldLines[OldLines.Length - 1].Length);
					text = string.Join("\n", newLines);
				}
				result.Add(new BufferEdit { Range = range, Text = text, Kind = ModificationKind.Text });
			}
			else if (change is ChangeGroup group)
			{
				foreach (var hunk in group.Hunks)
				{
					var columns = hunk.Columns;
					result.Add(new BufferEdit
					{
						Range = SourceRange.MakeSingleLine(group.OldLine, columns.OldStart, columns.OldEnd),
						Text = NewLines[group.NewLine].Substring(columns.NewStart, columns.NewEnd - columns.NewStart),
						Kind = hunk.IsWhitespaceOnly(out _) ? ModificationKind.Whitespace : ModificationKind.Text,
					});
				}
			}
		}
		return result.ToArray();
	}

	/// <summary>
	/// Approves (revert false) or reverts the changes; the owner of the edit applies the result.
	/// </summary>
	public void Complete(Change[] changes, bool revert)
	{
		foreach (var change in changes)
			change.State = revert ? ChangeState.Reverted : ChangeState.Approved;
		ChangesCompleted?.Invoke(changes, revert);
	}

	public enum ChangeState
	{
		Pending,
		Approved,
		Reverted,
	}

	public abstract class Change
	{
		public readonly ChangeSet Owner;
		public ChangeState State { get; internal set; }

		protected Change(ChangeSet owner)
		{
			Owner = owner;
		}

		readonly List<object> _Edits = new List<object>();

		/// <summary>
		/// The edits that the review shows for this change (part 016's ChangesetTagger attaches
		/// each one it makes).
		/// </summary>
		public IReadOnlyList<object> Edits => _Edits;

		public void AttachEdit(object edit) => _Edits.Add(edit);

		/// <summary>
		/// Forgets the edits of an earlier pass before the review makes them again.
		/// </summary>
		public void Prepare() => _Edits.Clear();
	}

	/// <summary>
	/// Line numbers in both versions; each end is exclusive.
	/// </summary>
	public struct LineSpan
	{
		public int OldStart, OldEnd, NewStart, NewEnd;
	}

	/// <summary>
	/// Whole lines removed from the old version and/or inserted in the new one.
	/// </summary>
	public class LineChange : Change
	{
		public readonly LineSpan Lines;

		public LineChange(ChangeSet owner, LineSpan lines) : base(owner)
		{
			Lines = lines;
		}
	}

	/// <summary>
	/// One line of the old version replaced by one line of the new one, with its changed characters.
	/// </summary>
	public class ChangeGroup : Change
	{
		public readonly int OldLine, NewLine;
		public readonly Hunk[] Hunks;

		public ChangeGroup(ChangeSet owner, int oldLine, int newLine) : base(owner)
		{
			OldLine = oldLine;
			NewLine = newLine;
			string oldText = owner.OldLines[oldLine], newText = owner.NewLines[newLine];
			int prefix = 0;
			while (prefix < oldText.Length && prefix < newText.Length && oldText[prefix] == newText[prefix])
				prefix++;
			int suffix = 0;
			while (suffix < oldText.Length - prefix && suffix < newText.Length - prefix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
				suffix++;
			// The span's ends are columns here.
			Hunks = new[] { new Hunk(owner, new LineSpan { OldStart = prefix, OldEnd = oldText.Length - suffix, NewStart = prefix, NewEnd = newText.Length - suffix }, oldText, newText) };
		}

		/// <summary>
		/// The line in the old or the new version.
		/// </summary>
		public string GetText(bool oldVersion) => oldVersion ? Owner.OldLines[OldLine] : Owner.NewLines[NewLine];

		/// <summary>
		/// The line's text (as GetText gives it) without its first trim characters, as blocks typed
		/// by DiffTextKind: the changed characters Removed in the old version and New in the new
		/// one, the rest Normal. "int a = 1;" against "int a = 2;" gives "int a = ", "1", ";".
		/// </summary>
		public MeldeTia.Text.ColoredTextBlockCollection ToColoredText(string text, bool oldVersion, int trim)
		{
			var kind = (int)(oldVersion ? ZalmeZa.Tools.DiffTextKind.Removed : ZalmeZa.Tools.DiffTextKind.New);
			var blocks = new List<MeldeTia.Text.ColoredTextBlock>();
			int position = Math.Min(trim, text.Length);
			foreach (var hunk in Hunks)
			{
				int start = Math.Max(position, Math.Min(text.Length, oldVersion ? hunk.Columns.OldStart : hunk.Columns.NewStart));
				int end = Math.Max(start, Math.Min(text.Length, oldVersion ? hunk.Columns.OldEnd : hunk.Columns.NewEnd));
				if (start > position)
					blocks.Add(new MeldeTia.Text.ColoredTextBlock(text.Substring(position, start - position), (int)ZalmeZa.Tools.DiffTextKind.Normal));
				if (end > start)
					blocks.Add(new MeldeTia.Text.ColoredTextBlock(text.Substring(start, end - start), kind));
				position = end;
			}
			if (position < text.Length)
				blocks.Add(new MeldeTia.Text.ColoredTextBlock(text.Substring(position), (int)ZalmeZa.Tools.DiffTextKind.Normal));
			return new MeldeTia.Text.ColoredTextBlockCollection(typeof(ZalmeZa.Tools.DiffTextKind), blocks.ToArray());
		}
	}

	/// <summary>
	/// Characters of one line replaced by other characters.
	/// </summary>
	public class Hunk : Change
	{
		public readonly LineSpan Columns;
		readonly ChangeInfo _Info;

		public Hunk(ChangeSet owner, LineSpan columns, string oldLine, string newLine) : base(owner)
		{
			Columns = columns;
			_Info = new ChangeInfo
			{
				OldText = oldLine.Substring(columns.OldStart, columns.OldEnd - columns.OldStart),
				NewText = newLine.Substring(columns.NewStart, columns.NewEnd - columns.NewStart),
			};
		}

		/// <summary>
		/// True when the hunk only changes white space.
		/// </summary>
		public bool IsWhitespaceOnly(out ChangeInfo info)
		{
			info = _Info;
			return string.IsNullOrWhiteSpace(_Info.OldText) && string.IsNullOrWhiteSpace(_Info.NewText);
		}
	}

	public struct ChangeInfo
	{
		public string OldText, NewText;
	}
}
