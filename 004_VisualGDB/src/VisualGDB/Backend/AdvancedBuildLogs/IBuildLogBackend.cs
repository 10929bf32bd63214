using ZalmeZa.Commands;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The log that the build requests of a build session write into: lines with the message and
	/// scope they belong to, the project that wrote them and the command line they came from.
	/// </summary>
	public interface IBuildLogBackend
	{
		ILifetimeHandle CreateBuildScope(LinkerCommand command);

		IPendingMessage CreatePendingMessage(ILifetimeHandle scope, IVirtualProjectLogSink sink);

		void AppendLine(LogLineData data, IVirtualProjectLogSink sink, IPendingMessage pendingMessage, ILifetimeHandle scope, CommandLineAction origin);

		BuildMessageCounts MessageCounts { get; }
	}
}
