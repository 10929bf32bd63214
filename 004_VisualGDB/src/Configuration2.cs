/// <summary>
/// The progress of a background indexing task as the tool windows show it: what it is doing and
/// how far it got (0 to 100; -1 while that is not known). A null status means no task runs.
/// </summary>
public class Configuration2 : ObservableBase
{
	string _Status;
	int _Progress = -1;

	public string Status => _Status;
	public int Progress => _Progress;
	public bool IsRunning => _Status != null;

	public void Report(string status, int progress)
	{
		_Status = status;
		_Progress = progress;
		OnPropertyChanged(nameof(Status));
		OnPropertyChanged(nameof(Progress));
		OnPropertyChanged(nameof(IsRunning));
	}
}
