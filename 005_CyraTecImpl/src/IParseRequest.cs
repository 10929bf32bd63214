/*
 * Carries what one parse is asked about: the file path, source text, line, column and offset,
 * along with the session, view, buffer, reason, token, range and language it came from.
 */
using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;

public interface IParseRequest
{
	string FilePath
	{
		get;
	}

	string Source
	{
		get;
	}

	int Line
	{
		get;
	}

	int Column
	{
		get;
	}

	int Offset
	{
		get;
	}

	IEditSession session
	{
		get;
	}

	Microsoft.VisualStudio.TextManager.Interop.IVsTextView View
	{
		get;
	}

	Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason
	{
		get;
	}

	ClassifiedToken token
	{
		get;
	}

	ITextBuffer buffer
	{
		get;
	}

	/// <summary>
	/// Uses ParseContext.TriggerKind, whose first member None2 has value 0 and is therefore also
	/// the default.
	/// </summary>
	ParseContext.TriggerKind trigger
	{
		get;
	}

	bool isManual
	{
		get;
	}

	TextRange range
	{
		get;
	}

	string language
	{
		get;
	}

	bool isEnabled
	{
		get;
	}

	void Seek(int offset);
}
