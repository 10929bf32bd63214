/*
 * Holds a memory usage figure as two ulong counts, Used and Total; it is marked Serializable and
 * returned by IRemoteControlServer.GetMemoryExplorerStatistics.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BSPEngine;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Dravidor;
using MeldeTia;
using ZalmeZa;
using MeldeTia.Settings;
using System.Windows;
using Microsoft.VisualStudio.Utilities;
using EnvDTE;
using VisualGDBExtensibility;
using VisualGDB.Add_In.Tool_Windows.WPF;
using System.Windows.Automation.Peers;
using System.Linq.Expressions;

namespace VisualGDB.Backend.Embedded.MemoryExplorer
{
	[Serializable]
	public struct TestableMemoryUtilizationSummary
	{
		public ulong Used;
		public ulong Total;
	}
}
