/*
 * A sink that accepts formatted build messages, and the message kinds: raw, error, warning.
 */
using MeldeTia;
using VisualGDB.Backend.AdvancedBuildLogs;

namespace VisualGDB.Builder
{
	public interface ISimpleFormattedBuildLogLineSink
	{
		void OutputBuildMessage(SimpleBuildMessage msg);
	}

	public enum SimpleBuildMessageType
	{
		Raw,
		Error,
		Warning
	}
}
