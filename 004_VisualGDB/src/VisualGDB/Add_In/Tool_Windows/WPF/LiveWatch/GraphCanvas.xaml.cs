/*
 * Declares the contracts between live-watch scalar nodes and the graph viewer. A plotting
 * controller starts plotting a node for a given view and returns a disposable handle exposing the
 * plot color. It also exposes display options such as separate bands, independent scaling, always
 * showing zero, the legend and suspended updating. Graph data can be exported in full together
 * with its formatter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;
using System.Windows.Media;
using System.Numerics;
using Microsoft.Win32;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;

namespace VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch
{
	public interface IScalarVariableGraphHandle : IDisposable
	{
		System.Drawing.Color Color { get; }
	}

	public interface IScalarVariableGraphData
	{
		SimpleGraphValue[] ExportAllData();
		ILiveWatchFormatter Formatter { get; }
	}

	public interface ICheckableFunction
	{
		bool IsChecked { get; set; }
	}

	public interface IPlottingController
	{
		GraphCanvas Viewer { get; }
		bool HasNoGraphs { get; }
		IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode node, object associatedView);
		bool ShowGraphArea { get; set; }
		bool ScaleIndependently { get; set; }
		GridLength GraphRowHeight { get; set; }
		bool ShowGraphsInSeparateBands { get; set; }
		bool AlwaysShowZero { get; set; }
		bool SuspendGraphUpdating { get; set; }
		/// <summary>
		/// Each range function is switched on or off through its IsChecked property.
		/// </summary>
		ICheckableFunction[] RangeFunctions { get; }
		bool CanZoomOut { get; }
		bool ShowLegend { get; set; }
	}
}
