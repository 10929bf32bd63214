using DravidorDevCore.ProjectGen;
using BSPEngine;
using DravidorDevCore;
using VisualGDB.SemihostedTracing;
using DravidorDevCore.Varparser;
using MeldeTia;
using VisualGDBExpressions;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Peers.AutomationPeerSearchService;
using DravidorDevCore.ToolWindows;
using MeldeTia.WPFUtils;
using DravidorDevCore.FontProvider;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Embedded.Tracing
{
	/// <summary>
	/// Implemented by items that expose a single source line as their definition.
	/// </summary>
	public interface INavigableCodeLocation
	{
		SourceLine DefinitionLocation { get; }
	}
}
