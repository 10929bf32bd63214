/*
 * Six sort keys for results; None is 0, so an unassigned field holds None rather than a key.
 */
using EnvDTE;
using EnvDTE80;
using MeldeTia.Settings;
using System.Runtime.Remoting.Messaging;
using System.Web.Configuration;
using System.Windows.Forms;

namespace GardaTec.Search
{
	public enum ResultSortMode
	{
		None,
		SymbolName,
		SymbolType,
		Timestamp,
		Location,
		ReferenceKind
	}
}
