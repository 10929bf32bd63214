/*
 * Adapts a tokenizer to the Visual Studio package language service. MethodTipInfo serves an array
 * of MethodEntry values to the parameter-tip window. LineScanner takes each line passed to
 * SetSource, tokenizes it, and returns one TokenResult per ScanTokenAndProvideInfoAboutIt call.
 * ScanLineSource gives the tokenizer access to the buffer and re-reads the whole buffer text on
 * each GetText call. SetSource must come before scanning a new line, since it drops the previous
 * line's token sequence and enumerator.
 */
using Microsoft;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;

// Implements standard language service interfaces
// See http://msdn.microsoft.com/en-us/library/bb165682.aspx

class MethodTipInfo : Microsoft.VisualStudio.Package.Methods
{
	public MethodTipInfo(MethodEntry[] entries, int line, DelimiterPair par)
	{
		itemIndex = line;
		delimiters = par;
		// A null array becomes an empty one, so GetCount returns 0 and the other accessors need no
		// null check.
		if (entries == null)
			m_Entries = new MethodEntry[0];
		else
			m_Entries = entries;
	}
	public readonly DelimiterPair delimiters;

	public override string OpenBracket
	{
		get
		{
			// A '\0' delimiter means none was supplied, so the base class bracket is used; for
			// example, OpenChar '(' yields "(".
			if (delimiters.OpenChar != '\0')
				return new string(delimiters.OpenChar, 1);
			return base.OpenBracket;
		}
	}

	public override string CloseBracket
	{
		get
		{
			if (delimiters.CloseChar != '\0')
				return new string(delimiters.CloseChar, 1);
			return base.CloseBracket;
		}
	}

	// This method must return the count of the methods that we have.
	public override int GetCount()
	{
		return m_Entries.Length;
	}

	public override string GetName(int index)
	{
		return m_Entries[index].Name;
	}

	public override string GetDescription(int index)
	{
		return m_Entries[index].Description;
	}

	public override string GetType(int index)
	{
		return m_Entries[index].Type;
	}

	public override void GetParameterInfo(int index, int parameterIndex, out string name, out string display, out string description)
	{
		MethodEntry.MethodParameter p = m_Entries[index].Parameters[parameterIndex];
		name = p.Name;
		display = p.Display;
		description = p.Description;
	}

	// This method retrieves the count of the parameters for a given index.
	public override int GetParameterCount(int index)
	{
		// Null Parameters are reported as zero parameters instead of throwing.
		if (m_Entries[index].Parameters != null)
			return m_Entries[index].Parameters.Length;
		return 0;
	}

	public readonly int itemIndex;
	readonly MethodEntry[] m_Entries;
}

internal class LineScanner : Microsoft.VisualStudio.Package.IScanner, IDisposable
{
	public LineScanner(IVsTextLines buffer, Tokenizer parser, ScannerOptions scannerOptions, LanguageService languageService)
	{
		options = scannerOptions;
		sourceFileView = new ScanLineSource(languageService, buffer);
		textLines = buffer;
		tokenizer = parser;
	}

	#region IScanner

	public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
	{
		if (tokenInfo == null)
			return false;
		var enumerator = m_Enumerator;
		// Tokenization is lazy: the first call after SetSource tokenizes the line and stores the
		// enumerator, and later calls only advance it. state is passed by ref so the tokenizer can
		// carry state across lines.
		if (colorization == null || enumerator == null)
		{
			if (tokenizer == null)
				return false;
			colorization = tokenizer.TokenizeLine(sourceFileView, source, ref state, options.RecommendedColorizationMethod);
			if (colorization == null)
				return false;
			m_Enumerator = enumerator = colorization.GetEnumerator();
		}
		// Returning false tells the caller that this line has no more tokens.
		if (m_Enumerator == null || !m_Enumerator.MoveNext())
			return false;
		TokenInfoHelper.Render(m_Enumerator.Current, tokenInfo);
		return true;
	}

	public void SetSource(string source, int offset)
	{
		this.source = source;
		startOffset = offset;
		// Disposing the old enumerator and token sequence, then nulling both, forces the next scan
		// call to tokenize the new source.
		if (m_Enumerator != null)
			m_Enumerator.Dispose();
		m_Enumerator = null;
		if (colorization is IDisposable)
			(colorization as IDisposable).Dispose();
		colorization = null;
	}
	#endregion


	/// <summary>
	/// Does the same cleanup as SetSource, but sets no new text.
	/// </summary>
	public void Dispose()
	{
		if (m_Enumerator != null)
			m_Enumerator.Dispose();
		m_Enumerator = null;
		if (colorization is IDisposable)
			(colorization as IDisposable).Dispose();
		colorization = null;
	}

	public readonly Tokenizer tokenizer;
	readonly ScannerOptions options;
	
	internal readonly IVsTextLines textLines;
	protected string source;
	protected int startOffset;
	IEnumerable<TokenResult> colorization;
	IEnumerator<TokenResult> m_Enumerator;

	ScanLineSource sourceFileView;
}

internal class ScanLineSource : ISourceContext
{
	IVsTextLines m_Buffer;
	LanguageService m_VS;
	string text;
	readonly int m_BaseOffset;

	public ScanLineSource(LanguageService vs, IVsTextLines buffer)
	{
		m_VS = vs;
		m_Buffer = buffer;
	}

	/// <summary>
	/// Exposes the buffer as a plain object.
	/// </summary>
	public object Lines { get { return m_Buffer; } }

	public string GetText()
	{
		// The buffer text is fetched on every call, so later edits to the buffer are seen.
		return text = m_VS.GetBufferText(m_Buffer);
	}

	public int Offset { get { return this.m_BaseOffset; } }

}
