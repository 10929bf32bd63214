/*
 * Names a sysroot location as a path on a given remote host.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using System.ServiceProcess;
using ZalmeZa;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Project
{
	public class SysrootSource
	{
		public RemoteHostSettings Host;
		public string Path;
	}
}
