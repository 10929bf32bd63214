using System.Threading;
using ZalmeZa.Building;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// One project of a build session as the build-log window lists it: the operation, whether it
	/// is being built, how its build ended and how many lines it wrote.
	/// </summary>
	public class ObservableProjectStatus : ObservableBase
	{
		int _LineCount;
		bool _IsBuilding;
		bool? _Succeeded;

		public ObservableProjectStatus(SimpleBuildOperationType operation, string path)
		{
			Operation = operation;
			Path = path;
		}

		public SimpleBuildOperationType Operation { get; }
		public string Path { get; }

		public bool IsBuilding => _IsBuilding;

		/// <summary>
		/// Null until the project's build ended.
		/// </summary>
		public bool? Succeeded => _Succeeded;

		public int LineCount => _LineCount;

		public void OnBuildStarted()
		{
			_IsBuilding = true;
			OnPropertyChanged(nameof(IsBuilding));
		}

		public void OnProjectBuilt(bool success)
		{
			_IsBuilding = false;
			_Succeeded = success;
			OnPropertyChanged(nameof(IsBuilding));
			OnPropertyChanged(nameof(Succeeded));
		}

		public void IncreaseLineCount()
		{
			Interlocked.Increment(ref _LineCount);
			OnPropertyChanged(nameof(LineCount));
		}
	}
}
