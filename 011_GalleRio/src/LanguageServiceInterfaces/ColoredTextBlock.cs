/*
 * A run of text together with its background and foreground brushes.
 */
using System.Reflection;
using System.Windows.Media;

namespace LanguageServiceInterfaces
{
	[Obfuscation(Exclude = true)]
	public class ColoredTextBlock
	{
		public string Text { get; set; }
		public Brush Background { get; set; }
		public Brush Foreground { get; set; }
	}
}
