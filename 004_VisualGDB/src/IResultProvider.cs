/*
 * Lists node descriptors, resolves text to one data node, and fetches the nodes for a query
 * asynchronously.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

public interface IResultProvider
{
    NodeInfo.NodeDescriptor[] Enumerate();
    DataNode Resolve(LocalizedString text, ScanOptions options);
    IAsyncOperation<DataNode[]> Fetch(SourceQuery2 query);
}
