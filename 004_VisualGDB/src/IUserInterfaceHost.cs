/// <summary>
/// GUI-thread host for keyed text, choice and dialog prompts (details null, flags false by
/// default), errors, busy state and refresh.
/// </summary>
internal interface IUserInterfaceHost : IGuiThreadInvoker
{
	string GetText(string key);
	void SetText(string key, string value);
	int ShowChoice(string text, string caption, string details = null);
	CommandResult2 ShowDialog(string text, string caption, string details = null, bool allowCancel = false, bool isWarning = false, DialogOptions options = null);
	void ShowError(string message);
	void SetBusy(bool busy);
	void Refresh();
	MainWindowHandle MainWindow { get; }
	EnvironmentVariables StatusBar { get; }
}
