/*
 * Bundles what one parse needs: the token scope, document source, scanner, buffer settings, the
 * reason for the parse and the reparse advisor. SetPosition moves the current position.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface IParseContext
{
	ILexerScope Tokens { get; }
	void SetPosition(int a);
	IDocumentSource Source { get; }
	IScanner2 Scanner { get; }
	ISettingsItem Buffer { get; }
	Dravidor.LanguageServices.Interfaces.ParseReasonWrapper Reason { get; }
	IReparseAdvisor Settings { get; }
}
