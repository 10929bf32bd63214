/*
 * Holds what a Makefile parse found for completion: the root file's variables and, through its
 * includes, those of every included file, plus the prefix typed at the caret and whether the
 * reference is bare. GetResult walks the include tree, keeps variables that start with the prefix
 * (case-insensitive), and formats each as a reference. MakefileParser.Parse fills root and prefix;
 * if either is null, GetResult returns a default result.
 */
using System;
using System.Collections.Generic;
using Dravidor.LanguageServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Tools;

internal class MakefileCompletionSource : SemanticTokenSet
{
	public MakefileFileInfo root;
	public string prefix;
	public bool isBareVariable;
	private readonly MakefileLanguageService m_Service;

	public MakefileCompletionSource(MakefileLanguageService service)
	{
		m_Service = service;
	}

	/// <summary>
	/// The dictionary removes duplicate names found in several files. The recursion ends because
	/// ParseLines never attaches a file it has already scanned, so the include tree has no cycles.
	/// </summary>
	private static void CollectVariables(MakefileFileInfo file, string prefix, ref Dictionary<string, bool> result)
	{
		if (file.variables != null)
		{
			foreach (string variable in file.variables)
			{
				if (string.IsNullOrEmpty(prefix) || variable.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
					result[variable] = true;
			}
		}
		if (file.includes != null)
		{
			foreach (MakefileFileInfo included in file.includes)
				CollectVariables(included, prefix, ref result);
		}
	}

	public CompletionResult GetResult(TextDocument2 context, SourceCoordinates position)
	{
		if (root == null || prefix == null)
			return default(CompletionResult);

		var image = GeneralizedSymbolType.Field;
		var variables = new Dictionary<string, bool>();
		CollectVariables(root, prefix, ref variables);

		var completions = new List<ILimitBase>();
		foreach (string name in variables.Keys)
		{
			// Every item ends in ")". For a name CC, a non-bare reference gives "$(CC)", a bare
			// one gives "CC)", and IsVS2010OrOlder without bare gives "(CC)". Filtering uses just
			// the name.
			var item = new CompletionItemBase(string.Format("{0}{1}{2})", isBareVariable || m_Service.IsVS2010OrOlder ? "" : "$", isBareVariable ? "" : "(", name), image);
			item.SetFilterText(name);
			completions.Add(item);
		}
		return new CompletionResult(new StaticCompletionList(completions), position, null, null, null, default(TriggerState));
	}

	public class MakefileFileInfo
	{
		public MakefileDocument.MakefileLine parser;
		public string fileName;
		public IList<string> variables;
		public IList<MakefileFileInfo> includes;
	}
}
