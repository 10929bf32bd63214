/*
 * Declares a single-method session stopper interface, tracepoint grouping modes and variable trace
 * depths.
 */
using System.Security.Policy;
using System.Xml.Serialization;
using EnvDTE90;
using ZalmeZa.Commands;
using MeldeTia.Settings;

namespace ZalmeZa.Debugging.Tracing
{
	public interface ITraceSessionStopper
	{
		void StopSession();
	}

	public enum TracepointGroupingMode
	{
		/// <summary>
		/// ByFolder is listed first, so it is the default (0) grouping for an unset field.
		/// </summary>
		ByFolder,
		Flat,
		ByFile,
	}

	public enum VariableTraceMode
	{
		None,
		Shallow,
		Deep
	}
}
