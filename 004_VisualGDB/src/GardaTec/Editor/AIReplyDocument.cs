using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GardaTec.Editor
{
	/// <summary>
	/// An AI reply as the trace comment viewer shows it: its lines (Elements), each with the
	/// references that the reply makes in it. In the structured form of a reply a reference is
	/// written as [[kind:target]] or [[kind:target|text]], where kind is event (a trace event
	/// number), address (a memory address), file (a path, optionally followed by :line) or symbol;
	/// the line shows the text, or the target when there is none.
	/// </summary>
	public class AIReplyDocument
	{
		const string ReferenceStart = "[[", ReferenceEnd = "]]";

		public enum ReferenceKind
		{
			Event,
			Address,
			File,
			Symbol,
		}

		/// <summary>
		/// What a reference of the reply points to.
		/// </summary>
		public class ReferenceValue
		{
			public readonly ReferenceKind Kind;
			public readonly string Target;
			public readonly string Text;

			public ReferenceValue(ReferenceKind kind, string target, string text = null)
			{
				Kind = kind;
				Target = target;
				Text = string.IsNullOrEmpty(text) ? target : text;
			}

			public override string ToString() => Kind.ToString().ToLowerInvariant() + ":" + Target;
		}

		/// <summary>
		/// A reference shown in a line: its columns (End excluded) and what it points to.
		/// </summary>
		public struct Link
		{
			public readonly int Start, End;
			public readonly ReferenceValue Reference;

			public Link(int start, int end, ReferenceValue reference)
			{
				Start = start;
				End = end;
				Reference = reference;
			}
		}

		public class Element
		{
			public readonly string Text;
			public readonly Link[] Links;

			public Element(string text, Link[] links)
			{
				Text = text;
				Links = links ?? new Link[0];
			}
		}

		readonly List<Element> _Elements = new List<Element>();

		public IReadOnlyList<Element> Elements => _Elements;

		AIReplyDocument()
		{
		}

		/// <summary>
		/// Reads a reply in the structured form. Throws FormatException when a reference is not
		/// closed, names an unknown kind or has no target.
		/// </summary>
		public AIReplyDocument(string rawReply)
		{
			foreach (var line in SplitLines(rawReply))
				_Elements.Add(ParseLine(line));
		}

		/// <summary>
		/// A reply that is not in the structured form: its lines as they are, without references.
		/// </summary>
		public static AIReplyDocument CompatTransform(string rawReply)
		{
			var result = new AIReplyDocument();
			foreach (var line in SplitLines(rawReply))
				result._Elements.Add(new Element(line, null));
			return result;
		}

		/// <summary>
		/// The replies one after another, an empty line between two of them, followed by a line
		/// for each of the issue references.
		/// </summary>
		public static AIReplyDocument Combine(IEnumerable<AIReplyDocument> replies, IEnumerable<ReferenceValue> issueReferences)
		{
			var result = new AIReplyDocument();
			foreach (var reply in replies ?? new AIReplyDocument[0])
			{
				if (result._Elements.Count > 0)
					result._Elements.Add(new Element("", null));
				result._Elements.AddRange(reply._Elements);
			}

			var references = issueReferences?.Where(r => r != null).ToArray() ?? new ReferenceValue[0];
			if (references.Length > 0 && result._Elements.Count > 0)
				result._Elements.Add(new Element("", null));
			foreach (var reference in references)
				result._Elements.Add(new Element(reference.Text, new[] { new Link(0, reference.Text.Length, reference) }));
			return result;
		}

		static string[] SplitLines(string text)
		{
			return (text ?? "").Replace("\r\n", "\n").Split('\n');
		}

		static Element ParseLine(string line)
		{
			var text = new StringBuilder();
			var links = new List<Link>();
			int position = 0;
			for (;;)
			{
				int start = line.IndexOf(ReferenceStart, position, StringComparison.Ordinal);
				if (start < 0)
					break;
				int end = line.IndexOf(ReferenceEnd, start + ReferenceStart.Length, StringComparison.Ordinal);
				if (end < 0)
					throw new FormatException("Unterminated reference: " + line.Substring(start));

				text.Append(line, position, start - position);
				var reference = ParseReference(line.Substring(start + ReferenceStart.Length, end - start - ReferenceStart.Length));
				links.Add(new Link(text.Length, text.Length + reference.Text.Length, reference));
				text.Append(reference.Text);
				position = end + ReferenceEnd.Length;
			}
			text.Append(line, position, line.Length - position);
			return new Element(text.ToString(), links.ToArray());
		}

		static ReferenceValue ParseReference(string body)
		{
			string shownText = null;
			int bar = body.IndexOf('|');
			if (bar >= 0)
			{
				shownText = body.Substring(bar + 1).Trim();
				body = body.Substring(0, bar);
			}

			int colon = body.IndexOf(':');
			if (colon < 0)
				throw new FormatException("Reference without a kind: " + body);
			ReferenceKind kind;
			switch (body.Substring(0, colon).Trim().ToLowerInvariant())
			{
				case "event": kind = ReferenceKind.Event; break;
				case "address": kind = ReferenceKind.Address; break;
				case "file": kind = ReferenceKind.File; break;
				case "symbol": kind = ReferenceKind.Symbol; break;
				default: throw new FormatException("Unknown reference kind: " + body.Substring(0, colon));
			}

			var target = body.Substring(colon + 1).Trim();
			if (target == "")
				throw new FormatException("Reference without a target: " + body);
			return new ReferenceValue(kind, target, shownText);
		}

		/// <summary>
		/// A reference of the reply where a document shows it: its range in the line, underlined
		/// with the brush of its kind.
		/// </summary>
		public class ReferenceMarker : TokenSpan, ITrackedObject, IDisposable
		{
			public ReferenceValue Reference { get; }
			public AnnotationEntry StartAnchor { get; }
			public AnnotationEntry EndAnchor { get; }
			public IColorMappable ClassificationKey { get; }

			public ReferenceMarker(ReferenceValue reference, LineTokenizedContext line, int start, int end)
			{
				Reference = reference;
				ClassificationKey = ValueWrappers.Wrap(reference.Kind);
				StartAnchor = line.AddRegion(start, ItemKind.Primary, this);
				EndAnchor = line.AddRegion(end, ItemKind.Secondary, this);
			}

			public void Dispose()
			{
				StartAnchor.Dispose();
				EndAnchor.Dispose();
			}
		}

		/// <summary>
		/// Follows the lines of a document that shows a registered reply and marks the
		/// references of each line as the line is tokenized; a line tokenized again loses the
		/// markers it had.
		/// </summary>
		public class AIReplyTagProvider : IEditorBackend
		{
			AIReplyDocument _Comment;
			readonly Dictionary<int, List<ReferenceMarker>> _MarkersByLine = new Dictionary<int, List<ReferenceMarker>>();

			public void RegisterComment(AIReplyDocument comment)
			{
				_Comment = comment;
			}

			public void OnLineTokenized(LineTokenizedContext context)
			{
				if (_MarkersByLine.TryGetValue(context.LineIndex, out var oldMarkers))
				{
					foreach (var marker in oldMarkers)
						marker.Dispose();
					_MarkersByLine.Remove(context.LineIndex);
				}

				if (_Comment == null || context.Document == null || context.LineIndex >= _Comment._Elements.Count)
					return;

				// A line whose text is not the element's (the document shows another text) gets
				// no markers.
				var element = _Comment._Elements[context.LineIndex];
				if (element.Links.Length == 0 || element.Text != context.Text)
					return;

				_MarkersByLine[context.LineIndex] = element.Links.Select(l => new ReferenceMarker(l.Reference, context, l.Start, l.End)).ToList();
			}
		}
	}
}
