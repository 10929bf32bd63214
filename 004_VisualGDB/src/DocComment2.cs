/*
 * Parses brief and detailed Doxygen comment text into DocEntry sections. Create classifies each
 * line with TryStartTag and gathers plain lines under the most recent command. It closes an entry
 * at each command or blank line and sends block tags to the shared DocHeader as meta tags. Each
 * DocEntry then splits its lines into DocPart items: text, inline tags, style toggles and
 * newlines. These are emitted into a CommentBuffer in order, and code-marker toggles change the
 * Indent that later NewlinePart items read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class DocComment2
{
	public readonly DocEntry[] sections;
	public readonly object Owner;

	public bool HasSections
	{
		// Only entries whose command is a BriefTag count, which includes entries tagged "short"
		// and untagged summary entries given the "brief" name.
		get { return sections?.Any(e => e.Command is DoxygenTag.BriefTag) == true; }
	}

	public DocComment2(IEnumerable<DocEntry> entries, object block)
	{
		sections = entries.ToArray();
		Owner = block;
	}

	private static DocKind GetKind(CommentLineKind source)
	{
		switch (source)
		{
			case CommentLineKind.BriefLine: case CommentLineKind.BriefBlock: return DocKind.Summary;
			case CommentLineKind.DetailLine: case CommentLineKind.DetailBlock: case CommentLineKind.DetailTrailing: return DocKind.Details;
			default: return DocKind.Other;
		}
	}

	private static LineKind TryStartTag(string line, out ParsedTag result)
	{
		int index = 0;

		while (index < line.Length && char.IsWhiteSpace(line[index]))
			index++;

		result = new ParsedTag();
		if (index >= line.Length)
			return LineKind.Blank;
		if (index < line.Length - 1)
		{
			if (line[index] == '@' || line[index] == '\\')
			{
				int spaceIdx = line.IndexOfAny(new[] { ' ', '\t' }, index);

				if (spaceIdx < 0)
					spaceIdx = line.Length;
				result.TagName = line.Substring(index + 1, spaceIdx - index - 1);

				int bracketIdx = result.TagName.IndexOf('[');

				if (bracketIdx > 0)
					result.TagName = result.TagName.Substring(0, bracketIdx);

				DoxygenTag desc = DoxygenTag.Find(result.TagName);
				if (desc?.HasFlags(DoxygenTag.TagFlags.Inline | DoxygenTag.TagFlags.Block) == true)
				{
					result.EndIndex = spaceIdx;

					while (result.EndIndex < line.Length && char.IsWhiteSpace(line[result.EndIndex]))
						result.EndIndex++;

					if (desc.HasFlags(DoxygenTag.TagFlags.RestOfLine))
					{
						result.Argument = line.Substring(result.EndIndex).Trim();
						result.EndIndex = line.Length;
					}
					else if (desc.HasFlags(DoxygenTag.TagFlags.HasArgument))
					{
						spaceIdx = line.IndexOfAny(new[] { ' ', '\t', ':' }, result.EndIndex);

						if (spaceIdx < 0)
							spaceIdx = line.Length;

						result.Argument = line.Substring(result.EndIndex, spaceIdx - result.EndIndex);
						result.EndIndex = spaceIdx;

						while (result.EndIndex < line.Length && (char.IsWhiteSpace(line[result.EndIndex]) || line[result.EndIndex] == ':'))
							result.EndIndex++;
					}

					// Block tags such as defgroup or ingroup become Meta lines. These never join
					// the entry text.
					if (desc.HasFlags(DoxygenTag.TagFlags.Block))
						return LineKind.Meta;
					return LineKind.Command;
				}
			}
		}
		return LineKind.Plain;
	}

	public static DocComment2 Parse(string briefText, string detailedText, object block = null)
	{
		return Create(briefText.ToMultilineText(), detailedText.ToMultilineText(), block);
	}

	public static DocComment2 Create(LineBuffer[] briefLines, LineBuffer[] detailedLines, object block = null)
	{
		List<DocEntry> entries = new List<DocEntry>();

		// Pass 0 reads brief buffers that are not complete and pass 1 reads detailed buffers that
		// are complete; buffers of the other completeness are ignored in that pass.
		for (int pass = 0; pass < 2; pass++)
		{
			foreach (LineBuffer result in DataExtensions.EnsureNotNull(pass == 0 ? briefLines : detailedLines))
			{ 
				if (result.Lines != null && result.IsComplete == (pass == 1))
				{
					DocKind kind = GetKind(result.Source);

					if (kind != DocKind.Other)
					{
						if (kind == DocKind.Summary)
						{
							// A one-line brief stays a Summary. A longer brief block is treated as
							// Details.
							if (result.Lines.Count > 1)
								kind = DocKind.Details;
						}

						ParsedTag tag;

						tag = new ParsedTag();
						List<string> lines = new List<string>();
						List<MetaTag> metaTags = new List<MetaTag>();
						// One header is shared by every entry produced from this buffer, and its
						// MetaTags are filled in only after all lines are read.
						DocHeader header = new DocHeader(kind);

						for (int i = 0; i < result.Lines.Count; i++)
						{
							string line = result.Lines[i].TrimEnd();
							ParsedTag nextTag;
							LineKind lineKind = TryStartTag(line, out nextTag);
							if (lineKind == LineKind.Command || lineKind == LineKind.Blank)
							{
								if (lines.Count > 0 || tag.TagName != null)
								{
									// Untagged summary text is named "brief" so HasSections
									// recognizes it.
									if (kind == DocKind.Summary && tag.TagName == null)
										tag.TagName = "brief";

									entries.Add(new DocEntry(tag, lines, header));
									lines.Clear();
									tag = new ParsedTag();
								}
							}

							if (lineKind == LineKind.Command)
							{
								tag = nextTag;
								// Text on the command line after the tag and its argument starts
								// the entry body.
								if (nextTag.EndIndex < line.Length)
									lines.Add(line.Substring(nextTag.EndIndex));
							}
							else if (lineKind == LineKind.Meta)
								metaTags.Add(new MetaTag { Name = nextTag.TagName, Value = nextTag.Argument });
							else if (lineKind == LineKind.Plain)
								lines.Add(PrecededBySpaces(line, tag.EndIndex));
						}


						if (lines.Count > 0 || tag.TagName != null)
						{
							if (kind == DocKind.Summary && tag.TagName == null)
								tag.TagName = "brief";
							entries.Add(new DocEntry(tag, lines, header));
							lines.Clear();
						}

						if (metaTags.Count > 0)
							header.MetaTags = metaTags.ToArray();
					}
				}
			}
		}

		// Returns null rather than an empty comment when no line produced an entry.
		if (entries.Count == 0)
			return null;
		return new DocComment2(entries, block);
	}

	private static string PrecededBySpaces(string text, int index)
	{
		// The text is returned unchanged when it is shorter than the index or has a non-blank
		// character before it.
		if (index > text.Length)
			return text;

		for (int i = 0; i < index; i++)
		{
			if (!char.IsWhiteSpace(text[i]))
				return text;
		}

		return text.Substring(index);
	}

	public abstract class DocPart
	{
		public abstract void Emit(CommentBuffer w);
		protected DocPart() { }

		public class NewlinePart : DocPart
		{
			public NewlinePart() { }
			public override void Emit(CommentBuffer w)
			{
				// Inside a code block, where Indent is above zero, line breaks are kept. Elsewhere
				// lines are joined with a single space.
				if (w.Indent > 0)
					w.Write("\n");
				else
					w.EnsureSpace();
			}

			public override string ToString()
			{
				return "<Newline>";
			}
		}

		public class StyleToggle : DocPart
		{
			public readonly string Text;
			public readonly bool IsOn;
			private bool m_IsActive;

			public bool IsActive
			{
				get { return m_IsActive; }
				set { m_IsActive = value; }
			}

			public override void Emit(CommentBuffer w)
			{
				// The code marker adjusts Indent before the writer sees the marker, so the writer
				// already observes the new depth.
				if (Text == CommentBuffer.Markers.CodeMarker)
					w.Indent += IsOn ? 1 : -1;
				w.WriteMarker(Text, IsOn);
			}

			public StyleToggle(string command, bool isStart)
			{
				Text = command;
				IsOn = isStart;
			}

			public override string ToString()
			{
				return "<" + Text + ">";
			}
		}

		public class TextPart : DocPart
		{
			public readonly string Text;

			public TextPart(string s)
			{
				Text = s;

			}

			public override void Emit(CommentBuffer w)
			{
				w.Write(Text);
			}

			public override string ToString()
			{
				return Text;
			}

			/// <summary>
			/// Splits text at "&lt;...&gt;" pairs. pre and /pre become code-marker toggles, b and i
			/// become style toggles, and any other tag is dropped. Given "a&lt;b&gt;c", this yields
			/// "a", a b toggle and "c". Without a closing '&gt;' the rest stays literal.
			/// </summary>
			public static void ParseMarkup(string text, List<DocPart> parts)
			{
				int pos = 0;

				while (true)
				{
					int htmlEntryIndex = text.IndexOf('<', pos);
					int htmlEntryEndIndex = htmlEntryIndex >= 0 ? text.IndexOf('>', htmlEntryIndex) : -1;
					if (htmlEntryIndex < 0 || htmlEntryEndIndex < 0)
					{
						if (pos < text.Length)
							parts.Add(new TextPart(text.Substring(pos)));
						break;
					}

					string command = text.Substring(htmlEntryIndex + 1, htmlEntryEndIndex - htmlEntryIndex - 1);

					if (pos < htmlEntryIndex)
						parts.Add(new TextPart(text.Substring(pos, htmlEntryIndex - pos)));

					switch (command.ToLower())
					{
						case "pre":
							parts.Add(new StyleToggle(CommentBuffer.Markers.CodeMarker, true));
							break;
						case "/pre":
							parts.Add(new StyleToggle(CommentBuffer.Markers.CodeMarker, false));
							break;
						case "b":
						case "/b":
						case "i":
						case "/i":
							// Matching is case-insensitive, but the toggle keeps the tag's
							// original case minus any slash.
							parts.Add(new StyleToggle(command.TrimStart('/'), command[0] != '/'));
							break;
					}

					pos = htmlEntryEndIndex + 1;
				}
			}
		}

		public class TagPart : DocPart
		{
			public DoxygenTag Command;
			public string Argument;

			public TagPart(DoxygenTag tagHelp, string tagName)
			{
				Command = tagHelp;
				Argument = tagName;
			}

			public override void Emit(CommentBuffer w)
			{
				(Command as DoxygenTag.TagWithContent)?.Apply(w, Argument);
			}

			public override string ToString()
			{
				return $"@{Command} {Argument}";
			}
		}

		public class UnknownTagPart : TextPart
		{
			public readonly DoxygenTag Tag;

			public UnknownTagPart(string text, DoxygenTag tagHelp) : base(text)
			{
				Tag = tagHelp;
			}
		}
	}

	public class DocEntry
	{
		public readonly ParsedTag ParsedTag;
		public readonly DoxygenTag Command;
		public readonly DocHeader Header;

		public DocPart[] Parts;

		public DocEntry(ParsedTag tag, IEnumerable<string> lines, DocHeader header)
		{
			this.Header = header;
			ParsedTag = tag;
			Command = DoxygenTag.Find(tag.TagName);

			List<DocPart> parts = new List<DocPart>();

			foreach (string line in lines)
			{
				// A NewlinePart goes between lines only after some part exists, so empty leading
				// lines add none.
				if (parts.Count > 0)
					parts.Add(new DocPart.NewlinePart());

				int pos = 0;
				while (pos < line.Length)
				{
					int at = line.IndexOfAny(new[] { '@', '\\' }, pos);

					if (at < 0)
						break;

					int tagNameEnd = at + 1;

					// The tag name is read as letters only. A '@' or '\' followed by a non-letter
					// yields an empty name.
					while (tagNameEnd < line.Length && char.IsLetter(line[tagNameEnd]))
						tagNameEnd++;

					if (pos < at)
						DocPart.TextPart.ParseMarkup(line.Substring(pos, at - pos), parts);

					pos = at;

					DoxygenTag kw = DoxygenTag.Find(line.Substring(at + 1, tagNameEnd - at - 1));


					if (kw != null)
					{
						int nameEnd = tagNameEnd;
						if (kw.HasFlags(DoxygenTag.TagFlags.HasArgument))
						{
							while (nameEnd < line.Length && char.IsWhiteSpace(line[nameEnd]))
								nameEnd++;

							int nameStart = nameEnd;

							// A bracketed option such as "[in]" after the tag is skipped before
							// the argument is read.
							if (nameStart < line.Length && line[nameStart] == '[')
							{
								int end = line.IndexOf(']', nameStart + 1);

								if (end > 0)
								{
									end++;
									while (end < line.Length && char.IsWhiteSpace(line[end]))
										end++;
									nameStart = nameEnd = end;
								}
							}

							// A braced argument takes everything up to '}'. If no '}' exists, pos
							// stays at the tag and it falls through to the unknown-tag case below.
							if (nameStart < line.Length && line[nameStart] == '{')
							{
								nameEnd = line.IndexOf('}', nameStart + 1);

								if (nameEnd >= 0)
								{
									parts.Add(new DocPart.TagPart(kw, line.Substring(nameStart + 1, nameEnd - nameStart - 1).Trim()));
									pos = nameEnd + 1;
								}
							}
							else
							{
								// An unbraced argument is a run of letters, digits and
								// underscores.
								while (nameEnd < line.Length)
								{
									if (char.IsLetterOrDigit(line[nameEnd]) || line[nameEnd] == '_')
										nameEnd++;
									else
										break;
								}

								parts.Add(new DocPart.TagPart(kw, line.Substring(nameStart, nameEnd - nameStart)));
								pos = nameEnd;
							}
						}

						DoxygenTag.CodeTag2 ckw = kw as DoxygenTag.CodeTag2;
						if (ckw != null)
						{
							parts.Add(new DocPart.StyleToggle(CommentBuffer.Markers.CodeMarker, ckw.IsStart));
							pos = tagNameEnd;
						}
					}

					// pos still at the tag means nothing consumed it, whether the tag is unknown
					// or a known one without an argument such as brief. The raw tag text is kept,
					// along with its descriptor if any.
					if (pos == at)
					{
						//unknown tag
						parts.Add(new DocPart.UnknownTagPart(line.Substring(pos, tagNameEnd - pos), kw));
						pos = tagNameEnd;
					}
				}

				if (pos < line.Length)
					DocPart.TextPart.ParseMarkup(line.Substring(pos, line.Length - pos), parts);
			}

			Parts = parts.ToArray();
		}

		public override string ToString()
		{
			return ParsedTag.TagName + ": " + string.Join("", DataExtensions.ArraySelect(DataExtensions.EnsureNotNull(Parts), a => a.ToString())); 
		}
	}

	public struct ParsedTag
	{
		public string TagName;
		public string Argument;
		public int EndIndex;
	}

	public struct MetaTag
	{
		public string Name;
		public string Value;

		public override string ToString()
		{
			return Name + " " + Value;
		}
	}

	/// <summary>
	/// Kind is fixed at construction. MetaTags stays null when the buffer had no block tags.
	/// </summary>
	public class DocHeader
	{
		public MetaTag[] MetaTags;
		public readonly DocKind Kind;

		public DocHeader(DocKind type)
		{
			Kind = type;
		}

		public override string ToString()
		{
			DocKind ty = Kind;
			string text = ty.ToString();
			if (!DataExtensions.IsNullOrEmpty(MetaTags))
				text += string.Format(" ({0} meta-tags)", MetaTags.Length);
			return text;
		}
	}

	public enum DocKind
	{
		Other,
		Summary,
		Details
	}

	private enum LineKind
	{
		Plain,
		Blank,
		Command,
		Meta
	}
}
