using System;
using System.ComponentModel;
using ObroVex.Session;

/// <summary>
/// The popup content that follows an AI editing session started from the editor (the code-sense
/// host's InitiateAIEdit): the session's view and state; it asks its popup to close once the
/// session is no longer open (its state returns to Inactive).
/// </summary>
public class EditingSessionProgressModel : ObservableBase, IPopupHost
{
	public readonly AIEngine Engine;
	public readonly AIChatView Session;

	/// <summary>
	/// The key the session is kept under; null for a session that is not kept.
	/// </summary>
	public readonly string SessionKey;

	public EditingSessionProgressModel(AIEngine engine, AIChatView session, string sessionKey)
	{
		Engine = engine;
		Session = session;
		SessionKey = sessionKey;
		if (Session != null)
			Session.PropertyChanged += OnSessionPropertyChanged;
	}

	public AISessionState State => Session?.SessionState ?? AISessionState.Inactive;

	public bool CanRequestPopupClosing { get; set; }

	public event EventHandler RequestClose;

	void OnSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(AIChatView.SessionState))
			return;
		OnPropertyChanged(nameof(State));
		if (State == AISessionState.Inactive)
		{
			Session.PropertyChanged -= OnSessionPropertyChanged;
			if (CanRequestPopupClosing)
				RequestClose?.Invoke(this, EventArgs.Empty);
		}
	}
}
