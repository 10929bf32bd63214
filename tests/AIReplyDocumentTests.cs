/*
 * Tests parsing of AI replies that embed references as [[kind:target|label]] or [[kind:target]].
 * The shown text keeps the label, or the target when there is no label, and the tag provider marks
 * each reference as a token span on its rendered line. Malformed or unknown references throw
 * FormatException, while CompatTransform keeps such text as it is.
 */
using System;
using System.Linq;
using GardaTec.Editor;
using Xunit;

public class AIReplyDocumentTests
{
	[Fact]
	public void TheReferencesOfAStructuredReplyAreMarkedOnTheLinesThatShowIt()
	{
		var reply = new AIReplyDocument("The counter wraps at [[event:12|event #12]].\nSee [[symbol:g_Counter]] too.");
		Assert.Equal(new[] { "The counter wraps at event #12.", "See g_Counter too." }, reply.Elements.Select(e => e.Text).ToArray());

		var provider = new AIReplyDocument.AIReplyTagProvider();
		provider.RegisterComment(reply);
		var document = new DocumentRenderer(null, new TextBuffer(string.Join("\n", reply.Elements.Select(e => e.Text))), false, null, null) { Backend = provider };

		var markers = ((EditorLine)document.GetLine(1)).GetTokens().Where(a => a.EventType == ItemKind.Primary).Select(a => a.Value).OfType<GardaTec.Editor.TokenSpan>().ToArray();
		var marker = (AIReplyDocument.ReferenceMarker)Assert.Single(markers);
		Assert.Equal(AIReplyDocument.ReferenceKind.Symbol, marker.Reference.Kind);
		Assert.Equal("g_Counter", marker.Reference.Target);
		Assert.Equal(4, marker.StartAnchor.Coordinates.CharOffset);
		Assert.Equal(13, marker.EndAnchor.Coordinates.CharOffset);

		// Tokenizing the lines again replaces the markers instead of adding to them.
		document.InvalidateLayout();
		Assert.Single(((EditorLine)document.GetLine(1)).GetTokens().Where(a => a.EventType == ItemKind.Primary));
	}

	[Fact]
	public void AMalformedReferenceIsRefusedAndTheCompatibleFormKeepsTheText()
	{
		Assert.Throws<FormatException>(() => new AIReplyDocument("Look at [[event:3"));
		Assert.Throws<FormatException>(() => new AIReplyDocument("Look at [[register:r0]]"));

		var combined = AIReplyDocument.Combine(new[] { AIReplyDocument.CompatTransform("Look at [[event:3") }, new[] { new AIReplyDocument.ReferenceValue(AIReplyDocument.ReferenceKind.Address, "0x20000000") });
		// Combine puts an empty element between the text and the listed references, giving three
		// elements; the third holds the address link.
		Assert.Equal(new[] { "Look at [[event:3", "", "0x20000000" }, combined.Elements.Select(e => e.Text).ToArray());
		Assert.Equal(AIReplyDocument.ReferenceKind.Address, combined.Elements[2].Links.Single().Reference.Kind);
	}
}
