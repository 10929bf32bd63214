/*
 * Change-notifying task view: write-only target, running task, data items, title, options and a
 * Refreshed event.
 */
using System;
using System.ComponentModel;
using MeldeTia.Tasks;

public interface ITaskViewModel : INotifyPropertyChanged
{
	TaskTarget Target { set; }
	IRunningTask RunningTask { get; }
	DataNode[] Items { get; }
	string Title { get; }
	TaskOptions Options { get; }
	event EventHandler Refreshed;
}
