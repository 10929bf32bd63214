using System;

/// <summary>
/// A provider of the bar shown above documents (an IResultResolver attached through
/// SettingsFileFilter.DocumentBar) that says when its bar should be asked for again, for
/// example after the user hid its suggestion; part 016's source bar host listens to it.
/// </summary>
public interface SuggestionProviderBase
{
	event EventHandler SuggestionChanged;
}
