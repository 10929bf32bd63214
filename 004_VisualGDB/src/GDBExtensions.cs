/*
 * Declares three interfaces: a snapshot source that captures or resets data and raises item-change
 * and integer progress events, a project descriptor with configuration, source list, target,
 * device and Validate, and a call-tree provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LanlaLix;

internal interface ISnapshotSource
{
	SnapshotData CaptureSnapshot();
	void Reset();
	event EventHandler<ItemEventArgs2> ItemChanged;
	event Action<int> ProgressChanged;
}

public interface IProjectDescriptor
{
	ConfigurationIdentifier Config { get; }
	string[] ListSources();
	string Name { get; }
	VisualGDB.Interfaces.Plugins.IVCConfiguration Configuration { get; }
	BuildTarget3 Target { get; }
	DeviceInfo Device { get; }
	void Validate();
}

public interface ICallTreeProvider : IProfilerSource
{
	/// <summary>
	/// The context is typed as object, so which values are accepted is up to each implementation.
	/// </summary>
	IEnumerable<ICallTreeNode> GetNodeList(object context);
}
