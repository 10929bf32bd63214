using System.Collections.Generic;
using Dravidor.GUI.WPF.SmartTextEditors;
using ZalmeZa.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// An event list attached to the navigator that brings its own events and filter.
	/// </summary>
	public interface IFixedEventListWithFilters
	{
		IEnumerable<ITraceEvent> Events { get; }

		IFilterController Filter { get; }
	}
}
