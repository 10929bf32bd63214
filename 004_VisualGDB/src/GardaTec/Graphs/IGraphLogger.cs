using System;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Where a graph document reports the problems of its layout (e.g. too many grid lines).
	/// </summary>
	public interface IGraphLogger
	{
		void LogMessage(string text);
		void LogException(Exception ex, string context);
	}
}
