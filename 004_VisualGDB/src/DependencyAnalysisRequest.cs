using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObroVex.GUI.Models;
using ObroVex.Session;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// One analysis of what the next AI step would send (Workspace2.RunAnalysis; run by
/// AIChatView.DependencyAnalyzer): the primary scope and the auxiliary scopes as they are when the
/// request is made, the files changed by the last step (null: none), and what asked for it. Its
/// result is the prompt's size and a summary of the files it quotes.
/// </summary>
public class DependencyAnalysisRequest
{
	public readonly AIChatView View;
	public readonly PersistentScope PrimaryScope;
	public readonly PersistentScope[] AuxiliaryScopes;
	public readonly RequestInfo RequestInfo;
	public readonly bool RefreshPrimaryScope;
	public readonly SavedAISession.EditedFile[] DirtyFiles;
	public readonly SymbolData SymbolData;

	public DependencyAnalysisRequest(AIChatView view, PersistentScope primaryScope, AuxiliaryScopeItem.PersistentScopeItem[] auxiliaryScopes, RequestInfo requestInfo, bool refreshPrimaryScope, SavedAISession.EditedFile[] dirtyFiles, SymbolData symbolData)
	{
		View = view;
		// A request without a primary scope of its own takes the session's file.
		PrimaryScope = primaryScope.FilePath.IsValid || requestInfo == null ? primaryScope : new PersistentScope(requestInfo.Path, 0, default(VisitableNodeReference), new ReferencedNodeQuotingMode.Full());
		// The items are read here, on the thread that owns them.
		AuxiliaryScopes = (auxiliaryScopes ?? new AuxiliaryScopeItem.PersistentScopeItem[0]).Select(s => s.ComputePersistentScope()).ToArray();
		RequestInfo = requestInfo;
		RefreshPrimaryScope = refreshPrimaryScope;
		DirtyFiles = dirtyFiles;
		SymbolData = symbolData;
	}

	/// <summary>
	/// The files that the step would quote: the primary scope's, then the auxiliary scopes', each
	/// once.
	/// </summary>
	public DocumentPath[] Files => new[] { PrimaryScope }.Concat(AuxiliaryScopes).Select(s => s.FilePath).Where(p => p.IsValid).Distinct().ToArray();

	/// <summary>
	/// Measures the files (a file changed by the last step by its text after the step, else its
	/// size on the disk; a missing file counts nothing) and lists them as the prompt quotes them.
	/// </summary>
	public Result Run()
	{
		long total = 0;
		var summary = new List<string>();
		foreach (var path in Files)
		{
			var edited = DirtyFiles?.FirstOrDefault(f => f.FullPath == path);
			if (edited?.StartingState.AllText != null)
			{
				var text = edited.StartingState.AllText;
				if (edited.SuggestedEdits != null && edited.SuggestedEdits.Length > 0)
					text = string.Join("\n", new CoarseEditSet(edited.SuggestedEdits).ApplyToText(text, path.FileName).NewLines);
				total += text.Length;
			}
			else if (File.Exists(path.FullPath))
				total += new FileInfo(path.FullPath).Length;
			summary.Add("#FILE: " + path.FileName);
		}

		return new Result(new PromptMetrics { TotalSizeText = KeyValueSplitter.FormatSize(total, true) }, string.Join("\n", summary));
	}

	public class Result
	{
		public readonly PromptMetrics Metrics;
		public readonly string PromptSummary;

		public Result(PromptMetrics metrics, string promptSummary)
		{
			Metrics = metrics;
			PromptSummary = promptSummary;
		}
	}
}
