using System.ComponentModel;

/// <summary>
/// The options of a device terminal as the user edits them: they are kept apart until
/// ApplyChanges writes them back; ConnectionSpecific holds the options of the chosen kind of
/// connection (null where it has none).
/// </summary>
public interface IEditableSettings : INotifyPropertyChanged
{
	bool HasChanges { get; }

	bool ClearContentsWhenReconnecting { get; set; }

	bool ReconnectAutomatically { get; set; }

	bool EchoTypedCharacters { get; set; }

	IConnectionSettingsModel ConnectionSpecific { get; }

	void ApplyChanges();
}
