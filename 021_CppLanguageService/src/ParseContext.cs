using System;
using System.Collections.Generic;
using ZalmeZa;
using ZalmeZa.ER;
using GalleRio;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Internals;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ZalmeZa.Forms;
using ZalmeZa.UI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.BuildTasks;

/// <summary>
/// Holds parse results. The constructor fills only the three fields whose type matches result, and
/// leaves the rest null.
/// </summary>
public struct ParseContext
{
	public List<TextSpan2[]> SpanGroups;
	public List<ErrorItem> ErrorItems;
	public TokenSpan[] Tokens;
	public CheckResult Scope;
	public CompletionList SourceFile;
	public DataTipInfo SymbolRef;
	public GoToTarget ProjectRef;
	public IImportList ImportList;

	public ParseContext(object result)
	{
		SourceFile = result as CompletionList;
		SymbolRef = result as DataTipInfo;
		ProjectRef = result as GoToTarget;
		SpanGroups = null;
		ErrorItems = null;
		ImportList = null;
		Tokens = null;
		Scope = null;
	}
}
