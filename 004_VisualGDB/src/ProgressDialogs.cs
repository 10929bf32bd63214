using System.Diagnostics;

/// <summary>
/// Help for a problem that the user meets while waiting on an operation: the knowledge-base
/// article that explains it.
/// </summary>
public static class ProgressDialogs
{
	public enum ProgressSettings
	{
		DebuggerFreezes,
	}

	static string GetProblemID(ProgressSettings article)
	{
		switch (article)
		{
			case ProgressSettings.DebuggerFreezes:
				return "frozen";
			default:
				return article.ToString();
		}
	}

	public static void ShowKBArticle(ProgressSettings article)
	{
		Process.Start("http://kb.example/KB/?ProblemID=" + GetProblemID(article));
	}
}
