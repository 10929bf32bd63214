/*
 * Enumerations for the phases and outcomes of symbol search, global file table work, inclusion
 * checks, background indexing and file parsing. Each one gives its first member the explicit value
 * 0, so a default or uninitialized value reads as idle, none, unavailable, started or building
 * PCH.
 */
using System;
using MeldeTia;
using ZalmeZa.Editor;
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using VisualGDBExtensibility;

namespace CppEngine
{
	public enum SymbolSearchPhase
	{
		sspIdle = 0,
		sspCreatingFileList,
		sspBuildingFiles,
		sspAccessingCache,
		sspUpdatingCache,
		sspCheckingNonCachedFiles,
		sspDone,

		/// <summary>
		/// The value 4096 lies far above the sequential phases 0 to 6, so a bitwise OR with one
		/// phase keeps both parts recoverable, e.g. sspBuildingFiles | sspUpdatingGFT is 4098.
		/// </summary>
		sspUpdatingGFT = 1 << 12
	}

	[Serializable]
	public enum GlobalFileTableOperation
	{
		gftoNone = 0,
		gftoCheckingForModifications,
		gftoScanningFile,
		gftoDone,
		gftoBypassed,
	}

	public enum InclusionCheckResult
	{
		/// <summary>
		/// Being 0, this is also the value of an unset field.
		/// </summary>
		DependencyDataUnavailable = 0,
		ContainsFile,
		DoesNotContainFile,
	}

	public enum BackgroundIndexOperation
	{
		bioIdling = 0,
		bioFindingCommonIncludes,
		bioCreatingInitialRDBList,
		bioBuildingInitialRDB,
		bioLinkingRDBFiles,
		bioParsingSourceFile,
		bioOpeningGlobalCache,
		bioSearchingGlobalIndex,
	}

	public enum BackgroundOperationStatus
	{
		bosStarted = 0,
		bosRunning,
		bosFinished,
	}

	public enum FileParsingStage
	{
		fpsBuildingPCH = 0,
		fpsBuildingPreamble,
		fpsSavingPSF,
		fpsParsingFileBody,
		fpsFallbackParsing,
		fpsAnalyzingReferences,
		fpsAnalyzingReferencesLightweight,
	}
}
