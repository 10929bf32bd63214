/*
 * Defines two text node kinds that differ in the Tone they report and in which inherited fields
 * receive their two constructor strings.
 */
using System.Windows;

public abstract partial class Markup
{
	public partial class Node : Markup
	{
		public abstract partial class TextNode
		{
			public class StyledTextNode : Markup.Node.TextNode
			{
				public override Markup.Tone Kind
				{
					get { return Markup.Tone.i; }
				}

				public StyledTextNode(string primary, string secondary)
				{
					this.b = primary;
					this.a = secondary;
				}
			}

			public class HighlightedTextNode : StyledTextNode
			{
				public override Markup.Tone Kind
				{
					get { return Markup.Tone.c; }
				}

				/// <summary>
				/// The base constructor first writes null into b and a; this constructor then
				/// overwrites a and fills d, so b stays null.
				/// </summary>
				public HighlightedTextNode(string primary, string secondary) : base(null, null)
				{
					this.a = primary;
					this.d = secondary;
				}
			}
		}
	}
}
