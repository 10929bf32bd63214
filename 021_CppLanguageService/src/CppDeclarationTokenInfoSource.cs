/*
 * Supplies the editor's C++ completion list and carries out what happens when an entry is
 * committed. CompletionSource works in one combined index space: the synthetic entries in
 * dummyVector come first, followed by the parsed items of an ItemList, so each per-index method
 * checks dummyVector.Length first and then subtracts it before reading xmlInfo.Items. A static
 * table built by reflection from KindInfo attributes on ItemKind fields maps item kinds to icons
 * for glyph lookup. TryCommit inserts the chosen token and then may expand a snippet, rewrite a
 * matched expression, or append '(' or '<'. CompletionSourceProvider builds the source, adding
 * enabled snippet shortcuts to the item list in a general context.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using CyraTec;
using ZalmeZa.Editor.Coordinates;

partial class CompletionSource : CompletionSourceBase
{
/// <summary>
/// Indexed by (int)ItemKind and filled once by the static constructor; a slot stays null when its
/// enum field has no KindInfo attribute.
/// </summary>
static KindInfo[] kindInfos;

ItemList xmlInfo;
SuggestionMode declarationType;
/// <summary>
/// Synthetic entries listed before the parsed items; the constructor leaves at most one. A trailing
/// "(" marks an entry that commits with '(' appended.
/// </summary>
string[] dummyVector;
/// <summary>
/// Maps a snippet shortcut to its expansion; GetDescription and TryCommit consult it before the
/// parsed items.
/// </summary>
Dictionary<string, VsExpansion> snippets;
CompletionContext context;
bool autoAlignNewlines;
DateTime updateTime;
/// <summary>
/// Cached from KeywordsInfo.IsGeneralContext(); it chooses the IsSelectable rule and gates
/// underscore filtering.
/// </summary>
bool generalContext;

static CompletionSource()
	{
	kindInfos = BuildKindInfoTable();
	}

/// <summary>
/// Out-of-range kinds give null, so GetGlyphIndex falls back to the Variable icon and
/// GetKindDetails reports maxIndex -1.
/// </summary>
private static KindInfo GetKindInfo(ItemKind kind)
	{
	int idx = (int)kind;
	if (idx < 0 || idx >= kindInfos.Length)
		return null;
	return kindInfos[idx];
	}

/// <summary>
/// Reads the first KindInfo attribute on each public static field of ItemKind. Enum values of 11 or
/// more do not fit the table and are skipped.
/// </summary>
private static KindInfo[] BuildKindInfoTable()
	{
	KindInfo[] table = new KindInfo[11];
	foreach (FieldInfo field in typeof(ItemKind).GetFields(BindingFlags.Static | BindingFlags.Public))
		{
		ItemKind kind = (ItemKind)field.GetValue(null);
		object[] attributes = field.GetCustomAttributes(typeof(KindInfo), false);
		if (attributes != null && attributes.Length >= 1 && attributes[0] is KindInfo)
			{
			int idx = (int)kind;
			if (idx < table.Length)
				table[idx] = attributes[0] as KindInfo;
			}
		}
	return table;
	}

protected override int GetItemKindValue(int index)
	{
	return (int)GetItemKind(index);
	}

/// <summary>
/// Takes a combined index. Synthetic entries count as Keyword, Function and Method merge into
/// Function, both template kinds merge into Template, and any other token kind falls back to
/// Variable.
/// </summary>
private ItemKind GetItemKind(int index)
	{
	if (index < dummyVector.Length)
		return ItemKind.Keyword;

	switch (xmlInfo.Items[index - dummyVector.Length].Kind)
		{
		case TokenKind.Field: return ItemKind.Field;
		case TokenKind.Class: return ItemKind.Class;
		case TokenKind.Function:
		case TokenKind.Method: return ItemKind.Function;
		case TokenKind.Macro: return ItemKind.Macro;
		case TokenKind.Label: return ItemKind.Label;
		case TokenKind.Variable: return ItemKind.Variable;
		case TokenKind.Typedef: return ItemKind.Typedef;
		case TokenKind.Enum: return ItemKind.Enum;
		case TokenKind.EnumConstant: return ItemKind.EnumValue;
		case TokenKind.FunctionTemplate:
		case TokenKind.ClassTemplate: return ItemKind.Template;
		default: return ItemKind.Variable;
		}
	}

internal CompletionHost HostContext
	{
	get { return eng; }
	}

public CompletionSource(CompletionHost host, ItemList items, int minOffset, int maxOffset, SuggestionMode dt, DateTime updateTime, Dictionary<string, VsExpansion> snippets, CompletionContext context, bool autoAlign)
	: base(host, minOffset, maxOffset)
	{
	xmlInfo = items;
	declarationType = dt;
	// Starts empty, so the index arithmetic holds when no synthetic entry is added.
	dummyVector = new string[0];
	this.snippets = snippets;
	this.context = context;
	autoAlignNewlines = autoAlign;
	this.updateTime = updateTime;

	// Parses pending data eagerly only when the host's compatibility level is below 10.
	if (xmlInfo.UnparsedData != null && host.Settings.CompatibilityLevel < 10)
		ForceParsing();

	CodeInfo p = items.KeywordsInfo;
	generalContext = p.IsGeneralContext();
	// Picks the synthetic entry by mode. For example, TypeNames with ClassName "Foo" yields "new
	// Foo(", which GetItemText shows as "new Foo". Macros always gets "defined".
	switch (dt)
		{
		case SuggestionMode.FunctionNames:
			if (!string.IsNullOrEmpty(items.KeywordsInfo.ClassName))
				dummyVector = new string[] { items.KeywordsInfo.ClassName + "(" };
			break;
		case SuggestionMode.TypeNames:
			if (!string.IsNullOrEmpty(items.KeywordsInfo.ClassName))
				dummyVector = new string[] { "new " + items.KeywordsInfo.ClassName + "(" };
			else if (!string.IsNullOrEmpty(items.KeywordsInfo.StructName))
				dummyVector = new string[] { items.KeywordsInfo.StructName + "(" };
			break;
		case SuggestionMode.Macros:
			dummyVector = new string[] { "defined" };
			break;
		case SuggestionMode.MemberNames:
			if (!string.IsNullOrEmpty(items.KeywordsInfo.StructName))
				dummyVector = new string[] { items.KeywordsInfo.StructName };
			break;
		}
	}

public override int ItemCount
	{
	get { return xmlInfo.GetCount() + dummyVector.Length; }
	}

/// <summary>
/// Returns all nulls when declaration tips are off or the entry is synthetic. A snippet shortcut
/// returns the snippet's description. Otherwise the host builds the text and records its origin.
/// </summary>
public override string GetDescription(int index, bool sync, out string descr2, out string descr3, out EventHandler eh)
	{
	if (!eng.Settings.Options.CodeCompletion.EnableDeclarationTips)
		{ descr2 = null; descr3 = null; eh = null; return null; }
	
	if (index < dummyVector.Length)
		{ descr2 = null; descr3 = null; eh = null; return null; }

	index -= dummyVector.Length;
	string token = xmlInfo.GetToken(index);
	VsExpansion vsInfo;
	if (snippets != null && snippets.TryGetValue(token, out vsInfo))
		{
		descr2 = null; descr3 = null; eh = null;
		return eng.Settings.GetSnippetDescription(vsInfo);
		}

	using (eng.iWriter.Stopwatch("Building declaration description for {0}", token))
		{
		DeclarationOrigin origin;
		string str = eng.BuildDeclareDescriptionForToken(startline, tokenStart, declarationType == SuggestionMode.TypeNames, xmlInfo, index, sync, out origin);
		// Logs only the size of the description, as a character count and a line count split on
		// '\n'.
		if (eng.iWriter.Enabled)
			{
			if (string.IsNullOrEmpty(str))
				eng.iWriter.WriteLine("Description for {0}: empty", token);
			else
				eng.iWriter.WriteLine("Description for {0}: {1} characters, {2} lines", token, str.Length, str.Split('\n').Length);
			}

		if (eng.Settings.Options.CodeCompletion.ParseStructuredCommentsInTooltips)
			str = DeclarationTooltips.TryBuildDoxygenTooltip(origin) ?? str;
		descr2 = "Declared: ";
		descr3 = DeclarationTooltips.ExtractDeclarationName(origin);
		// The handler captures origin, so clicking navigates to the file, line and column the
		// description came from.
		eh = (o, a) => eng.Settings.OpenDeclaration(origin.FileName, origin.Line, origin.Column);
		return str;
		}
	}

/// <summary>
/// Synthetic entries use the Property image and Special items use the Special image. Otherwise the
/// result is (int)icon * 6 + (int)access; for example, icon value 3 with access value 1 gives 19.
/// </summary>
public override int GetGlyphIndex(int index)
	{
	if (index < dummyVector.Length)
		return eng.Settings.GetImageIndex(SuggestionImages.ImageType.Property);
	
	index -= dummyVector.Length;
	if ((xmlInfo.Items[index].Flags & ItemFlags.Special) == ItemFlags.Special)
		return eng.Settings.GetImageIndex(SuggestionImages.ImageType.Special);

	AccessLevel access;
	switch (xmlInfo.Items[index].Access)
		{
		case Accessibility.Private: access = AccessLevel.Private; break;
		case Accessibility.Protected: access = AccessLevel.Protected; break;
		case Accessibility.Public:
		default: access = AccessLevel.Public; break;
		}
	// GetItemKind expects a combined index, so the synthetic offset is added back.
	ItemKind kind = GetItemKind(index + dummyVector.Length);
	IconKind icon = IconKind.Variable;
	KindInfo desc = GetKindInfo(kind);
	if (desc != null)
		icon = desc.Icon;
	return (int)icon * 6 + (int)access;
	}

/// <summary>
/// For an unknown kind, gives maxIndex -1, a null base name and '\0'. Otherwise maxIndex is the
/// icon's base value, icon * 6.
/// </summary>
public static void GetKindDetails(int colorizationType, out int maxIndex, out string baseName, out char suffix)
	{
	KindInfo desc = GetKindInfo((ItemKind)colorizationType);
	if (desc == null)
		{ maxIndex = -1; baseName = null; suffix = '\0'; }
	else
		{ maxIndex = (int)desc.Icon * 6;  baseName = desc.BaseIconName; suffix = desc.IconSuffix; }
	}

public override string GetItemText(int index)
	{
	// An index of -1 yields an empty string, not an exception.
	if (index == -1)
		return "";
	
	if (index < dummyVector.Length)
		return dummyVector[index].TrimEnd('(');

	index -= dummyVector.Length;
	
	return xmlInfo.GetToken(index);
	}

/// <summary>
/// Counts underscores straight from the shared buffer at the item's Start, stopping at the first
/// other character or at the item's Length. For example, "__init" gives 2.
/// </summary>
protected override int CountLeadingUnderscores(int index)
	{
	if (index < dummyVector.Length)
		return base.CountLeadingUnderscores(index);
	ItemInfo info = xmlInfo.Items[index - dummyVector.Length];
	int id = 0;
	for (int i = 0; i < info.Length; i++)
		if (xmlInfo.buf[info.Start + i] == '_')
			id++;
		else
			break;
	return id;
	}

public override string GetDisplayText(int index)
	{
	return GetItemText(index);
	}

public override int GetSortPriority(int index)
	{
	if (index < dummyVector.Length)
		return base.GetSortPriority(index);
	// Parsed items sort by token length; synthetic entries use the base rule.
	return xmlInfo.Items[index - dummyVector.Length].Length;
	}


/// <summary>
/// Synthetic and Internal items are never selectable. In a general context an item is selectable
/// unless it is Inherited; otherwise only Local items qualify.
/// </summary>
public override bool IsSelectable(int index)
	{
	if (index < dummyVector.Length)
		return false;

	index -= dummyVector.Length;
	if ((xmlInfo.Items[index].Flags & ItemFlags.Internal) != 0) 
		return false;
	if (generalContext)
		return ((xmlInfo.Items[index].Flags & ItemFlags.Inherited) == 0);
	else
		return ((xmlInfo.Items[index].Flags & ItemFlags.Local) != 0);
	}


public override bool IsFunctionLike(int index)
	{
	if (index < dummyVector.Length)
		return false;
	index -= dummyVector.Length;

	return (xmlInfo.Items[index].TypeKind == TypeKind.Function || (xmlInfo.Items[index].Flags & ItemFlags.Callable) != 0);
	}


/// <summary>
/// Sets bit (int)kind for every entry, so a Function item sets 1 &lt;&lt; (int)ItemKind.Function.
/// Bit 0 is also forced on whenever synthetic entries exist.
/// </summary>
public int ComputeKindMask()
	{
	int mask = 0;
	for (int i = 0; i < xmlInfo.Items.Length + dummyVector.Length; i++)
		mask |= 1 << GetItemKindValue(i);

	if (dummyVector.Length != 0)
		mask |= 1;

	return mask;
	}

protected override bool ShouldFilterUnderscores
	{
	get { return generalContext && eng.Settings.Options.CodeCompletion.EnableUnderscoreFiltering; }
	}

public override bool IsClassicSuggestionList
	{
	get { return eng.Settings.CodeCompletionEngineType == CppLanguageService.CppLanguageServiceSettings.SuggestionListGUIType.Classic; }
	}


/// <summary>
/// Equals the size of the kind table built by BuildKindInfoTable.
/// </summary>
public override int SourceKindCount { get { return 11; } }

bool isNoTemplateMode(string text)
	{
	return eng.Settings.doAcceptKey(text);
	}

/// <summary>
/// A tab commit forces position to 1, so the position == 0 rejection further down never stops it. A
/// synthetic entry drops its trailing "(" and sets '(' to be appended after insertion.
/// </summary>
public override bool TryCommit(IVsTextView view, string token, int index, int position, char commitChar, out string result)
	{
	char appendChar = '\0';
	if (commitChar == '\t')
		position = 1;

	if (index >= 0 && index < dummyVector.Length)
		{
		token = dummyVector[index];
		if (token.EndsWith("("))
			{
			token = token.Substring(0, token.Length - 1);
			appendChar = '(';
			}
		else
			appendChar = '\0';
		}
	else
		{
		// The token is committed as typed, skipping the item lookup, in two cases: a commit key
		// other than tab or enter whose text the settings accept, or ':' typed where only
		// whitespace precedes the token on its line.
		bool commitAsTyped = (commitChar != '\t' && commitChar != '\r' && isNoTemplateMode(token))
			|| (commitChar == ':' && getNewLineStatus(view) == true);

		if (!commitAsTyped)
			{
			index -= dummyVector.Length;

			// An index outside the items, or position 0, aborts with a null result and false.
			if (index < 0 || index > xmlInfo.Items.Length || position == 0)
				{
				result = null;
				return false;
				}
			ItemInfo cur = xmlInfo.Items[index];
			token = xmlInfo.GetToken(index);

			// Function templates are handled in this branch, so only class templates reach the '<'
			// rule below. Typing '<' itself suppresses the extra bracket.
			if (cur.Kind == TokenKind.Function || cur.Kind == TokenKind.FunctionTemplate || cur.Kind == TokenKind.Method)
				{
				if (eng.Settings.Options.CodeCompletion.InsertBracketsAfterFunctionCalls)
					appendChar = '(';
				}
			else if (LanguageSettings.Options.CodeCompletion.AutoInsertTemplateBrackets)
				{
				if (cur.Kind == TokenKind.FunctionTemplate || cur.Kind == TokenKind.ClassTemplate)
					{
					if (commitChar != '<')
						appendChar = '<';
					}
				}

			// Items flagged WrapsExpression rewrite the matched text around the call and return at
			// once, with no bracket handling.
			if ((cur.Flags & ItemFlags.WrapsExpression) != 0)
				{
				if (!xmlInfo.MatchRange.IsValid())
					throw new Exception("Unable to commit matched C function");
				result = null;
				reportMakeReferenceToToken(view, startline, xmlInfo.MatchRange.StartIndex, xmlInfo.MatchRange.Length, token, cur.Flags);
				return true;
				}
			}
		}

	bool beginNewLine = autoAlignNewlines;
	// A plain commit needs auto-align, a commit key of none, tab or newline, and nothing left to
	// append.
	bool plainCommit = autoAlignNewlines && (commitChar == '\0' || commitChar == '\t' || commitChar == '\n') && appendChar == '\0';

	SourceCoordinates rez = commitToken(view, token, beginNewLine, plainCommit);
	result = token;

	// The snippet span covers the just-inserted token, ending at the committed caret offset. Once
	// the snippet expands, the method returns before any bracket is appended.
	if (commitChar == '\t' || (commitChar == '\r' && snippets != null))
		{
		VsExpansion vsInfo;
		if (snippets.TryGetValue(token, out vsInfo))
			{
			context.InvokeExpansion(vsInfo, new TextSpan() { iStartLine = rez.Line, iEndLine = rez.Line, iStartIndex = rez.CharOffset - token.Length, iEndIndex = rez.CharOffset });
			if (!eng.Settings.Options.CodeCompletion.RequireExtraTabForSnippets)
				dismissAndTransferUnsafeChars(view, '\t');
			return true;
			}
		}

	try
		{
		// Before inserting, the rest of the line after the caret is checked. If it already starts
		// with the bracket, or with a space and then the bracket, the caret simply moves past it.
		// For example, committing "foo" before "(x)" leaves the caret after the existing "(".
		if (appendChar != '\0')
			{
			IVsTextLines buf;
			ErrorHandler.ThrowOnFailure(view.GetBuffer(out buf));
			int lineLen;
			buf.GetLengthOfLine(rez.Line, out lineLen);
			string restOfLine;
			ErrorHandler.ThrowOnFailure(buf.GetLineText(rez.Line, rez.CharOffset, rez.Line, lineLen, out restOfLine));
			if (restOfLine.Length >= 1 && restOfLine[0] == appendChar)
				view.SetCaretPos(rez.Line, rez.CharOffset + 1);
			else if (restOfLine.Length >= 2 && restOfLine[0] == ' ' && restOfLine[1] == appendChar)
				view.SetCaretPos(rez.Line, rez.CharOffset + 2);
			else
				{
				if (eng.Settings.Options.CodeCompletion.InsertSpacesAfterFunctionCalls)
					dismissAndTransferUnsafeChars(view, ' ');
				
				try
					{
					// Set while characters are typed on the user's behalf and cleared in finally,
					// so a failure cannot leave it set.
					eng.suppressCharCommitEvent = true;		
					dismissAndTransferUnsafeChars(view, appendChar);
					eng.processCharAutocompleteTrigger(appendChar);
					int sl, sp;
					// For '<' a matching '>' is typed, and the caret returns to the point between
					// the two brackets.
					if (appendChar == '<' && ErrorHandler.Succeeded(view.GetCaretPos(out sl, out sp)))
						{
						dismissAndTransferUnsafeChars(view, '>');
						view.SetCaretPos(sl, sp);
						}
					}
				finally
					{
					eng.suppressCharCommitEvent = false;		
					}
				}
			}
		}
	catch (Exception e)
		{
		// A failure while appending brackets is only logged; the token stays committed and true is
		// still returned.
		eng.iWriter.HandleException(e, "while trying to suggest a function/method call");
		}
	
	return true;
	}

/// <summary>
/// Throws unless the current word span lies on startLine alone and reaches at least the end of the
/// matched range. For token "f", matched "x" and TakesAddress, it writes "f(&amp;x, )" with the
/// caret before ")". With SingleArgument it writes "f(&amp;x)" with the caret at the end.
/// </summary>
void reportMakeReferenceToToken(IVsTextView view, int startLine, int startIndex, int len, string token, ItemFlags flags)
	{
	TextSpan wordSpan = GetTextSpan(view, -1, -1);
	if (wordSpan.iEndLine != wordSpan.iStartLine || wordSpan.iEndLine != startLine)
		throw new Exception(string.Format("Unexpected multi-line span ({0}..{1}/{2})", wordSpan.iStartLine, wordSpan.iEndLine, startLine));

	if (wordSpan.iEndIndex < startIndex + len)
		throw new Exception(string.Format("Unexpected word span ({0}..{1}/{2} +{3})", wordSpan.iStartIndex, wordSpan.iEndIndex, startIndex, len));

	string currentToken;
	ErrorHandler.ThrowOnFailure(view.GetTextStream(startLine, startIndex, startLine, wordSpan.iEndIndex, out currentToken));
	string newToken = currentToken.Substring(0, len);
	if ((flags & ItemFlags.TakesAddress) != 0)
		newToken = "&" + newToken;
	string closer = "";
	string result = token + "(" + newToken;

	if ((flags & ItemFlags.SingleArgument) == 0)
		{
		result += ", ";
		closer = ")";
		}
	else
		result += ")";
	result += closer;
	ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(startLine, startIndex, wordSpan.iEndIndex - startIndex, result, result.Length));
	view.SetCaretPos(startLine, startIndex + result.Length - closer.Length);
	}

/// <summary>
/// Returns true when only whitespace precedes tokenStart on the start line. In every other case,
/// including exceptions, it returns null and never false.
/// </summary>
bool? getNewLineStatus(IVsTextView view)
	{
	try
		{
		string text;
		if (ErrorHandler.Succeeded(view.GetTextStream(startline, 0, startline, tokenStart, out text)) && text.Trim() == "")
			return true;
		}
	catch
		{
		}

	return null;
	}

public override Image GetIconImage(int index)
	{
	if (index < dummyVector.Length)
		return null;
	
	// Exact type matches take the green image and partial matches the yellow one; all others have
	// no icon.
	if (eng.Settings.Options.CodeCompletion.ShowTypeMatchingIcons)
		{
		ItemFlags flag = xmlInfo.Items[index - dummyVector.Length].Flags;
		if ((flag & ItemFlags.ExactTypeMatch) != 0)
			return Resources.green6;
		else if ((flag & ItemFlags.PartialTypeMatch) != 0)
			return Resources.yellow6;
		}

	return null;
	}

protected override int CategoryCount { get { return 2; } }

/// <summary>
/// Synthetic, exact-match and Internal entries go to group 0, partial matches to group 1, and the
/// rest to group 2.
/// </summary>
protected override int GetCategoryIndex(int i)
	{
	if (i < dummyVector.Length)
		return 0;
	ItemFlags flags = xmlInfo.Items[i - dummyVector.Length].Flags;
	if ((flags & (ItemFlags.ExactTypeMatch | ItemFlags.Internal)) != 0)
		return 0;
	if ((flags & ItemFlags.PartialTypeMatch) != 0)
		return 1;
	else
		return 2;
	}


/// <summary>
/// Reads and writes the settings value MaxCharsInUseCheck rather than a field of this source.
/// </summary>
public override int CurrentSelection
	{
	get { return eng.Settings.MaxCharsInUseCheck; }
	set { eng.Settings.MaxCharsInUseCheck = value; }
	}

/// <summary>
/// Symbol kinds not listed here map to (IconKind)(-1).
/// </summary>
internal static IconKind MapSymbolKind(SymbolKind kind)
	{
	switch (kind)
		{
			case SymbolKind.Struct: return IconKind.Structure;
			case SymbolKind.Union:
			case SymbolKind.UnionTemplate: return IconKind.Union;
			case SymbolKind.Class:
			case SymbolKind.ClassTemplate: return IconKind.Class;
			case SymbolKind.Function:
			case SymbolKind.Method:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.Operator:
			case SymbolKind.FunctionTemplate:
			case SymbolKind.MethodTemplate:
			case SymbolKind.ConversionOperator:
			case SymbolKind.StaticMethod:
			case SymbolKind.Lambda: return IconKind.Function;
			case SymbolKind.Variable:
			case SymbolKind.Field:
			case SymbolKind.Parameter:
			case SymbolKind.LocalVariable:
			case SymbolKind.StaticField:
			case SymbolKind.GlobalVariable:
			case SymbolKind.TemplateParameter:
			case SymbolKind.EnumConstant: return IconKind.Variable;
			case SymbolKind.Enum: return IconKind.Enumeration;
			case SymbolKind.Macro: return IconKind.Macro;
			case SymbolKind.Typedef:
			case SymbolKind.TypeAlias:
			case SymbolKind.Namespace:
			case SymbolKind.NamespaceAlias:
			case SymbolKind.Concept: return IconKind.Typedef;
			default: return (IconKind)(-1);
		}
	}

/// <summary>
/// Text that starts with a digit, or empty text committed with a digit, counts as a digit trigger;
/// other input defers to the base rule.
/// </summary>
public override bool? IsDigitTrigger(string text, int col, char commitType)
	{
	if (!string.IsNullOrEmpty(text) && (text[0] >= '0' && text[0] <= '9'))
		return true;

	if (string.IsNullOrEmpty(text) && commitType >= '0' && commitType <= '9')
		return true;

	return base.IsDigitTrigger(text, col, commitType);
	}

public override AccessOperators GetMemberAccessOperators()
	{
	// For C++ the member access operators are "." and "->".
	if (xmlInfo.KeywordsInfo.Language == LanguageKind.Cpp)
		return new AccessOperators() { Header = ".", Footer = "->" };
	return base.GetMemberAccessOperators();
	}

public override void ApplyTextChange(string token, string newmember)
	{
	base.ApplyTextChange(token, newmember);
	// Shifts tokenStart by the length difference. Replacing "ab" with "abcd" moves it forward by
	// 2.
	tokenStart += newmember.Length - token.Length;
	}

/// <summary>
/// Attribute placed on ItemKind fields; BuildKindInfoTable collects it into the static kind table.
/// </summary>
private class KindInfo : Attribute
	{
	public string BaseIconName;
	public IconKind Icon;
	public char IconSuffix;

	public KindInfo(string baseIconName, IconKind icon, char iconSuffix)
		{
		BaseIconName = baseIconName;
		Icon = icon;
		IconSuffix = iconSuffix;
		}
	}
}


partial class CppCompletionProvider : LanguageServiceBase, ICompletionProvider
{
private class CompletionSourceProvider : SourceBase, ISuggestionSource
	{
	ItemList items;
	CompletionSource.SuggestionMode sourceType;
	DateTime updateTime;
	bool autoAlign;

	public CompletionSourceProvider(CompletionHost host, ItemList items, int minOffset, int maxOffset, CompletionSource.SuggestionMode type, DateTime updateTime, bool autoAlign)
		: base(host, minOffset, maxOffset)
		{
		this.items = items;
		sourceType = type;
		this.updateTime = updateTime;
		this.autoAlign = autoAlign;
		}

	/// <summary>
	/// Returns null when there are no items. The snippet dictionary is always created, so the
	/// source never receives null.
	/// </summary>
	public CompletionSet CreateCompletionSet(IVsTextView view, int line, int col, CompletionContext context)
		{
		if (ReferenceEquals(items, null))
			return null;

		ItemList list = items;
		Dictionary<string, VsExpansion> snippets = new Dictionary<string, VsExpansion>();
		if (engine.Settings.Options.CodeCompletion.EnableCodeSnippets)
			{
			CodeInfo info = items.KeywordsInfo;
			// Snippets merge only in a general context.
			if (info.IsGeneralContext())
				{
				try
					{
					using (engine.iWriter.Stopwatch("Merging code snippets into suggestion list"))
						{
						IEnumerable<VsExpansion> zSnippets = engine.Settings.GetEnabledSnippetsList();
						List<string> exp = new List<string>();
						if (zSnippets != null)
							{
							foreach (VsExpansion pExpansionInfo in zSnippets)
								if (pExpansionInfo.shortcut != null && !pExpansionInfo.shortcut.StartsWith("#"))
									{
									exp.Add(pExpansionInfo.shortcut);
									snippets[pExpansionInfo.shortcut] = pExpansionInfo;
									}
							}
						if (exp.Count > 0)
							list = new ItemList(list, exp);
						}
					}
				catch (Exception ex)
					{
					// If merging fails, the error is logged and the source is built from the list
					// as it stood at that point.
					engine.iWriter.HandleException(ex, "while trying to merge code snippets with code suggestions");
					}
				}
			}

		return new CompletionSource(engine, list, minOffset, maxOffset, sourceType, updateTime, snippets, context, autoAlign);
		}
	}
}
