/*
 * Build log categories, where MaxValue aliases Build (1), and the severities of parsed messages.
 */
using System.Windows;
using System.Windows.Controls;


namespace ZalmeZa.Parsing.BuildLog
{
	public enum BuildLogCategory
	{
		Configuration,
		Build,

		MaxValue=Build
	}

	public enum ParsedBuildMessageType
	{
		Error,
		Warning,
		Note,
	}
}
