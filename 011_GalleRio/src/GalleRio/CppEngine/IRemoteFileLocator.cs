/*
 * Declares a disposable, observable locator for missing header files. Callers hand it the missing
 * header names, then ask it to repair the discovered containers they chose. It reports completion
 * through BackgroundRepairCompleted and exposes discovery status, repair progress, a summary and a
 * hint.
 */
using System;
using System.ComponentModel;

namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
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
