/*
 * Describes the editor-side host for one language: read-only state such as the parse factory,
 * project info, colors, icons and flags, plus calls for logging, error reporting, opening edit
 * sessions and creating scopes. It derives from IDisposable, so a host can be released through
 * Dispose or a using block.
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
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

public interface ILanguageHost : System.IDisposable
{
	/// <summary>
	/// Returns the factory whose Create builds a ParseContext from a parse request;
	/// IProjectAnalyzer is one interface that extends this factory type.
	/// </summary>
	IParseContextFactory ParseFactory
	{
		get;
	}

	ProjectInfo ProjectInfo
	{
		get;
	}

	ColorItem[] ColorItems
	{
		get;
	}

	string LanguageName
	{
		get;
	}

	string FileExtension
	{
		get;
	}

	bool IsSupported
	{
		get;
	}

	IIconMetrics IconMetrics
	{
		get;
	}

	ICodeMapMenu CodeMapMenu
	{
		get;
	}

	bool IsBusy
	{
		get;
	}

	SelectionState CurrentSelection
	{
		get;
	}

	bool IsCodeSenseEnabled
	{
		get;
	}

	bool IsDebugEnabled
	{
		get;
	}

	IMemberProvider GetMemberProvider();

	IEditSession OpenSession(string path);

	void LogMessage(string message);

	void ReportError(System.Exception exception);

	void Initialize(IIdeHost host);

	void SetImageList(System.Windows.Forms.ImageList imageList);

	void SetActiveFile(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, string path);

	bool ShouldParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason);

	/// <summary>
	/// The scope is returned as an IDisposable, so a caller ends it by disposing the returned
	/// object, for example with a using block.
	/// </summary>
	System.IDisposable CreateScope();
}
