/*
 * Holds one completion entry: the text shown, its raw value and an icon.
 */
namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class BasicCompletionSuggestion
	{
		public string DisplayText { get; set; }
		public string RawValue { get; set; }

		public System.Enum Icon { get; set; }

		public override string ToString()
		{
			return DisplayText;
		}
	}
}
