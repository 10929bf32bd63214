using System;
using System.Diagnostics.CodeAnalysis;
using BSPEngine;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Dravidor;
using MeldeTia;
using DravidorDevCore;
using DravidorDevCore.ProjectGen;
using ZalmeZa;
using DravidorDevCore.Settings;
using MeldeTia.Settings;
using System.Windows;
using Microsoft.VisualStudio.Utilities;
using MeldeTia.Varexp;
using VisualGDBExpressions;
using MeldeTia.WPFUtils;
using BSPEngine.BSPGen;
using EnvDTE;
using MeldeTia.Logging;
using VisualGDBExtensibility;
using VisualGDB.Add_In.Tool_Windows.WPF;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Peers.AutomationPeerSearchService;
using System.Linq.Expressions;
using DravidorDevCore.ToolWindows;

namespace VisualGDB.Backend.Embedded.MemoryExplorer
{
	/// <summary>
	/// Returned by IRemoteControlServer.GetMemoryExplorerStatistics. [Serializable] lets both
	/// counters be serialized as a plain value.
	/// </summary>
	[Serializable]
	public struct TestableMemoryUtilizationSummary
	{
		public ulong Used;
		public ulong Total;
	}
}
