using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	public static class TerminalTargetExtensions
	{
		/// <summary>
		/// What follows a directory of the target's machine in a terminal title, as its shell prompt
		/// ends: "> " on Windows (like LocalTerminalSession's titles), "$ " on other machines.
		/// </summary>
		public static string GetDirectorySuffix(this ISmartTerminalTarget target, DocumentPath directory)
		{
			return target.IsWindows(directory) ? "> " : "$ ";
		}
	}
}
