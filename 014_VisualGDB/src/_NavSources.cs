/*
 * Provides two editor adapters for the language service. LanguageColorizer fills per-character
 * color attributes for a line from a LineTokenizer when the scanner supplies one. Otherwise it
 * falls back to the base colorizer under a lock it shares with GetColorInfo.
 * SuggestionDeclarations presents a SuggestionData as the base Declarations list. It builds a
 * SuggestionCollection on demand and first tries to replace a pending typed character in the view.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

class LanguageColorizer : Colorizer
{
	internal IVsTextLines TextLines;
	readonly LanguageColorizer.CloseHandler m_OnClose;
	readonly LineSource m_LineSource;
	readonly SourceFile m_File;
	CppLanguageService2 m_Service;
	readonly bool m_IsSource;
	readonly object m_Lock = new object();

	public LanguageColorizer(CppLanguageService2 service, IVsTextLines buffer, IScanner scanner, LanguageColorizer.CloseHandler onClose, SourceFile file, bool isSource = false)
		: base(service, buffer, scanner)
	{
		TextLines = buffer;
		m_Service = service;
		m_IsSource = isSource;
		m_LineSource = new LineSource(service, buffer);
		m_OnClose = onClose;
		m_File = file;
	}

	public override int ColorizeLine(int line, int length, IntPtr ptr, int state, uint[] attrs)
	{
		LineScanner scanner = Scanner as LineScanner;
		if (scanner != null)
		{
			LineTokenizer tokenizer = scanner.tokenizer as LineTokenizer;
			if (tokenizer != null)
			{
				// i is the next attribute slot to fill. It lives outside the try, so tokenizer
				// errors, which are swallowed, keep the attributes already written and the loop
				// below clears the rest.
				int i = 0;
				try
				{
					string text = Marshal.PtrToStringUni(ptr, length);
					foreach (LexicalToken ti in tokenizer.TokenizeLineEx(m_LineSource, line, text, ref state, m_File?.Extension, m_IsSource))
					{
						if (attrs != null)
						{
							// Gaps before a token get color 0, and the token's inclusive
							// StartIndex to EndIndex range gets its color. For example, tokens
							// [2..4] and [7..7] give 0,0,c,c,c,0,0,c.
							while (i < ti.StartIndex)
								attrs[i++] = 0;

							uint color = ti.Color;
							while (i <= ti.EndIndex)
								attrs[i++] = color;
						}
					}
				}
				catch { }

				if (attrs != null)
				{
					// The rest of the line is cleared, bounded by both the line length and the
					// array size.
					for (; i < Math.Min(length, attrs.Length); i++)
						attrs[i] = 0;
				}

				// The tokenizer advances state by ref, and the value returned is the state at the
				// end of the line.
				return state;
			}
		}

		// The base path is serialized with GetColorInfo through m_Lock.
		lock (m_Lock)
			return base.ColorizeLine(line, length, ptr, state, attrs);
	}

	public override int GetColorInfo(string text, int pos, int state)
	{
		lock (m_Lock)
			return base.GetColorInfo(text, pos, state);
	}

	public override void CloseColorizer()
	{
		// The close callback runs first, while TextLines is still set.
		m_OnClose?.Invoke(this);
		(Scanner as LineScanner)?.Dispose();
		TextLines = null;
		base.CloseColorizer();
	}

	public delegate void CloseHandler(LanguageColorizer colorizer);
}


class SuggestionDeclarations : Declarations
{
	CppLanguageService2 m_Service;
	public readonly SuggestionData Source;
	SuggestionCollection m_Suggestions;
	SourceCoordinates m_Coordinates;

	public SourceCoordinates Coordinates
	{
		get
		{
			return m_Coordinates;
		}
	}

	public SuggestionCollection Suggestions
	{
		get
		{
			// Built lazily with no view, so any pending typed-character replacement cannot succeed
			// on this path.
			if (m_Suggestions == null)
				BuildSuggestions(null);

			return m_Suggestions;
		}
	}

	public SuggestionDeclarations(CppLanguageService2 service, SuggestionData data)
	{
		m_Service = service;
		Source = data;
		m_Coordinates = data.Coordinates;
	}

	public override int GetCount()
	{
		// Counts the provider's items, not Suggestions. The result is 0 when there is no provider
		// or no item array.
		int? count = Source.Provider?.GetItems()?.Length;
		return count.GetValueOrDefault();
	}

	public override string GetName(int index)
	{
		return DataExtensions.TryGet<SuggestionItem>(Suggestions.GetItems(), index)?.GetName();
	}

	public override int GetGlyph(int index)
	{
		// A missing item maps to the glyph for the default ImageKind.
		return m_Service.Images.GetIndexOfKnownImage(DataExtensions.TryGet<SuggestionItem>(Suggestions.GetItems(), index)?.GetImageKind() ?? default(ImageKind));
	}

	public override string GetDisplayText(int index)
	{
		return DataExtensions.TryGet<SuggestionItem>(Suggestions.GetItems(), index)?.GetDisplayText();
	}

	public override string GetDescription(int index)
	{
		Description description = Suggestions.GetDescription(index, DescriptionFlags.IncludeDocumentation);
		string text = description != null ? description.GetSignature() : null;
		// Without a signature no description is returned, even if a summary exists. Otherwise the
		// summary and remarks follow after a blank line.
		if (DataExtensions.IsNullOrEmpty(text))
			return null;

		if (description.GetSummary() != null || description.GetRemarks() != null)
			text = text + "\r\n\r\n" + description.GetSummary() + description.GetRemarks();

		return text;
	}

	public override void GetBestMatch(string value, out int index, out bool uniqueMatch)
	{
		SuggestionCollection.MatchMode mode = SuggestionCollection.MatchMode.Prefix;
		SuggestionCollection.MatchResult match = Suggestions.FindBestMatch(value, mode);
		index = match.BestItem.Index;
		uniqueMatch = match.IsUniqueMatch;
	}

	public override void Dispose()
	{
		base.Dispose();
	}

	public override bool IsCommitChar(string curText, int iCaret, char ch)
	{
		// The policy's answer is used whenever it gives one. The base rule applies only when there
		// is no policy or it returns null.
		bool? result = Source.Policy?.IsCommitChar(curText, iCaret, ch);
		if (result.HasValue)
			return result.Value;

		return base.IsCommitChar(curText, iCaret, ch);
	}

	public SuggestionCollection BuildSuggestions(IVsTextView view = null)
	{
		// Without a provider an empty collection is built, so the lookups above still have a
		// collection to read.
		if (Source.Provider != null)
		{
			TypedCharInfo typed = Source.TypedChar;
			// A pending typed character is replaced in the view first, and the coordinates are
			// adjusted only if that replacement happened.
			if (typed.IsPending() && TryReplaceTypedText(view, typed))
				typed.AdjustCoordinates(ref m_Coordinates);

			m_Suggestions = new SuggestionCollection(Source);
		}
		else
			m_Suggestions = new SuggestionCollection(new EmptySuggestionList(new SuggestionItem[0]), null, null);

		return m_Suggestions;
	}

	static bool TryReplaceTypedText(IVsTextView view, TypedCharInfo typed)
	{
		if (typed.IsPending())
		{
			try
			{
				int line, col;
				// A character left of the caret is required, so column 0 returns false.
				if (ErrorHandler.Failed(view.GetCaretPos(out line, out col)) || col < 1)
					return false;

				string text;
				// The text is replaced only when the single character before the caret equals the
				// typed text. For example, a caret at column 5 reads columns 4 to 5.
				if (ErrorHandler.Failed(view.GetTextStream(line, col - 1, line, col, out text)) || text != typed.TypedText)
					return false;

				view.ReplaceTextOnLine(line, col - 1, 1, typed.ReplacementText, 2);
				return true;
			}
			catch
			{
			}
		}

		return false;
	}
}
