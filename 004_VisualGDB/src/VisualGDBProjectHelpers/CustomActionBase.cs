using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// One step of a custom action list (a custom shortcut of the project, NamedCustomActionList, or
	/// a ReusableCustomActionList file): ProcessSignals runs each kind in turn. A step marked
	/// SkipWhenRunningCommandList is kept in the list but passed over when the list runs. The lists
	/// are stored in XML, so every kind is named here.
	/// </summary>
	[XmlInclude(typeof(CommandLineAction)), XmlInclude(typeof(SetVariableFromCommandAction)), XmlInclude(typeof(SetVariableFromExpression)),
	 XmlInclude(typeof(FileTransferAction)), XmlInclude(typeof(SourceTransferAction)), XmlInclude(typeof(DirectoryTransferAction)), XmlInclude(typeof(CreateTarballAction)),
	 XmlInclude(typeof(SetVariableFromFileAction)), XmlInclude(typeof(DelayAction)), XmlInclude(typeof(ScriptAction)),
	 XmlInclude(typeof(ExternalActionListReference)), XmlInclude(typeof(AndroidCommandLineAction)), XmlInclude(typeof(AndroidFileTransferAction)),
	 XmlInclude(typeof(AndroidDirectoryTransferAction)), XmlInclude(typeof(AndroidSourceTransferAction))]
	public abstract class CustomActionBase
	{
		public bool SkipWhenRunningCommandList;
	}
}
