/*
 * Declares the internal contracts for embedded code coverage. A controller exposes a stepper, a
 * disassembly adornment snapshot provider, a coverage source, global statistics, a settable
 * suspend flag and a recent-lines snapshot. The coverage source lists traced symbols, fires update
 * events and raises SymbolCoverageUpdated. The snapshot syncs into an ItemCache and answers
 * per-line queries. TraceGranularity picks tracing by instruction, line or function.
 */
using System;
using System.Windows.Media.Media3D;
using System.Windows;
using BSPEngine;
using System.Windows.Threading;
using MeldeTia;
using ZalmeZa;
using System.Windows.Controls;
using EnvDTE;
using System.Windows.Automation.Peers;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Formatting;
using System.Security.Cryptography;
using VisualGDB.Add_In.Tool_Windows.WPF;
using MeldeTia.Settings;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.Backend.Embedded.Tracing
{
	interface IEmbeddedCoverageController
	{
		EmbeddedStepper Stepper { get; }
		ISnapshotProvider DisassemblyAdornmentManager { get; }
		IEmbeddedCodeCoverageInformationSource CoverageInfo { get; }
		StatisticsEntry[] GlobalStatistics { get; }
		/// <summary>
		/// IsSuspended has a setter, so callers can pause and resume through the controller itself.
		/// </summary>
		bool IsSuspended { get; set; }
		IRecentLinesSnapshot RecentLinesSnapshot { get; }
		/// <summary>
		/// Pairs with RecentLinesSnapshot and tells callers whether this controller offers recent
		/// lines.
		/// </summary>
		bool SupportsRecentLines { get; }
	}

	interface IEmbeddedCodeCoverageInformationSource : ICoverageFunctionFinder
	{
		ITracedEmbeddedSymbol[] AllSymbols { get; }
		/// <summary>
		/// A settable period, read together with the recent-lines data.
		/// </summary>
		int RecentCodeHighlightingPeriod { get; set; }

		void FireUpdateEvents(CoverageUpdateType type);		
		event EventHandler SymbolCoverageUpdated;
	}

	interface IRecentLinesSnapshot
	{
		/// <summary>
		/// Pushes the snapshot into an ItemCache, grouped by the given flags, and raises change
		/// events for what differs.
		/// </summary>
		void SyncToNodeCollectionAndRaiseChangeEvents(ItemCache coll, NodeGroupingFlags groupingFlags);
		bool IsLineIncluded(string file, int line);
		event EventHandler ContentsChanged;
	}

	public enum TraceGranularity
	{
		[DisplayText("Instructions")]
		Instruction,
		[DisplayText("Lines")]
		Line,
		/// <summary>
		/// The Symbol member is shown to users as Functions.
		/// </summary>
		[DisplayText("Functions")]
		Symbol,
	}
}
