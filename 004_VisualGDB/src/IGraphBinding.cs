using System;
using GardaTec.Graphs.Backend;

/// <summary>
/// A graph made for one value (e.g. by the watch details): its document, and the host whose
/// overlay settings the graph's overlay helper takes. Disposing it ends the value's series.
/// </summary>
public interface IGraphBinding : IDisposable
{
	TimelineManager Document { get; }
	GraphHost OverlaysToCopy { get; }
}
