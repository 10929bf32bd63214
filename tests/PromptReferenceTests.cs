/*
 * Tests anchoring of prompt references. The test backend parses each tokenized line and makes a
 * ReferenceResolver for each parsed key found in its dictionary. The test then checks that the
 * resolver's span is shown as a link token on that line.
 */
using System.Collections.Generic;
using System.Linq;
using ObroVex.Session;
using Xunit;

public class PromptReferenceTests
{
	class TagAnchoring : IEditorBackend
	{
		public readonly Dictionary<string, PromptBasedReference> References = new Dictionary<string, PromptBasedReference>();
		public readonly List<ReferenceResolver> Made = new List<ReferenceResolver>();

		public void OnLineTokenized(LineTokenizedContext line)
		{
			// A key missing from References, such as "unknown", produces no resolver.
			foreach (var parsed in PromptParser.ParseReferences(line.Text))
				if (References.TryGetValue(parsed.Key, out var reference))
					Made.Add(new ReferenceResolver(reference, line, parsed.Start, parsed.End, ValueWrappers.Wrap(1)));
		}
	}

	[Fact]
	public void TheKnownTagsOfAPromptAreAnchoredAsLinksOnTheirLine()
	{
		var backend = new TagAnchoring();
		var technique = new PromptBasedReference.TechniqueReference { Tag = "refactor" };
		backend.References["refactor"] = technique;

		// No other call follows; the assertions rely on the lines having been tokenized once the
		// renderer is built with this Backend.
		var document = new DocumentRenderer(null, new TextBuffer("Use @refactor on @unknown.\nmail a@refactor"), false, null, null) { Backend = backend };

		// Only "@refactor" on the first line yields a resolver; "@unknown" is not registered, and
		// "a@refactor" on the second line yields none.
		var resolver = Assert.Single(backend.Made);
		Assert.Same(technique, resolver.Reference);
		// "Use " is 4 characters, so "@refactor" (9 characters) spans offsets 4 to 13, the end
		// being exclusive.
		Assert.Equal(4, resolver.StartAnchor.Coordinates.CharOffset);
		Assert.Equal(13, resolver.EndAnchor.Coordinates.CharOffset);
		var links = ((EditorLine)document.GetLine(0)).GetTokens().Where(a => a.EventType == ItemKind.Primary).Select(a => a.Value).OfType<GardaTec.Editor.TokenSpan>();
		Assert.Same(resolver, Assert.Single(links));
	}
}
