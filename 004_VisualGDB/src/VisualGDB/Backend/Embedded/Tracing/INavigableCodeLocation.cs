/*
 * Lets a code object report the SourceLine where it is defined, so it can be navigated to.
 */
using BSPEngine;
using MeldeTia;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Embedded.Tracing
{
	public interface INavigableCodeLocation
	{
		SourceLine DefinitionLocation { get; }
	}
}
