using System;

/// <summary>
/// The settings of a device terminal: how it shows the text (TerminalSettings), the options the
/// user edits (EditableSettings), CommitSettings to apply and save the edits, and SettingsChanged
/// when the connection settings were changed and saved.
/// </summary>
public interface ITerminalSettingsProvider
{
	TerminalProfile TerminalSettings { get; }

	IEditableSettings EditableSettings { get; }

	void CommitSettings();

	event EventHandler SettingsChanged;
}
