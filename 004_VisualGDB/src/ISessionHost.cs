/*
 * Declares a disposable session host that exposes connection details, a status report, a grapher
 * and a state-change event, and is initialized with a graph style.
 */
using System;
using GardaTec.Graphs.Backend;
using System.Xml.Serialization;

public interface ISessionHost : IDisposable
{
    ConnectionInfo Connection { get; }
    event EventHandler<ConfiguratorEventArgs> StateChanged;
    StatusReport Options { get;}
    IGrapher Status2 { get; }
    void Initialize(GraphStyle style);
}
