using System;

/// <summary>
/// The open properties editor of a project whose settings the presets service keeps
/// (ProjectPropertiesPane, which registers itself through PresetsService.SetActiveEditor while it
/// is open): whether it holds edits not yet saved, and saving them, with onCompleted called once
/// they are written.
/// </summary>
internal interface IProjectSettingsEditor
{
	bool HasUnsavedChanges();

	void SaveChanges(Action onCompleted);
}
