/*
 * Locates remote headers. Callers pass missing header names and then repair selected discovered
 * containers, and an event reports when a background repair has completed. It exposes discovery
 * status, repair progress, discovered files and a hint, and notifies property changes.
 */
using System;
using System.ComponentModel;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;
using Microsoft.Win32;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IRemoteFileLocator : INotifyPropertyChanged, IDisposable
	{
		void SetMissingHeaderFileList(string[] missingHeaders);
		void RepairSelectedItems(DiscoveredHeaderContainer[] items);
		event EventHandler<BackgroundRepairCompleteEventArgs> BackgroundRepairCompleted;

		string DiscoveryStatus { get; }
		IntelliSenseSetupProgressObject RepairStatus { get; }
		DiscoveredRemoteFilesSummary DiscoveredFiles { get; }
		RemoteFileLocatorHint Hint { get; }
	}
}
