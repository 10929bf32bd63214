/*
 * A cancellable build-error repair action: the object from AskForDetailsIfNeeded is passed to
 * RunSynchronously.
 */
using System.ComponentModel;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	public interface IAdvancedBuildErrorAnalysisAction : INotifyPropertyChanged
	{
		StatusReport Status { get; }
		object AskForDetailsIfNeeded();
		void RunSynchronously(object arg);
		void Cancel();

		string Title { get; }
		AdvancedBuildRepairActionIcon Icon { get; }
	}
}
