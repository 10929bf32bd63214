using System.Collections.Generic;

namespace GDBController
{
	/// <summary>
	/// A question that GDB printed and waits to have answered (for example "(y or n)"): the text
	/// before it and the prompt itself.
	/// </summary>
	public class ModalPrompt
	{
		public readonly string[] Lines;
		public readonly string Prompt;

		public ModalPrompt(IEnumerable<string> lines, string prompt)
		{
			Lines = new List<string>(lines).ToArray();
			Prompt = prompt;
		}

		public override string ToString()
		{
			return string.Join("\n", Lines) + (Prompt == null ? "" : "\n" + Prompt);
		}
	}
}
