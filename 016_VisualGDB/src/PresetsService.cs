using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// A project model (ProjectNode.BusinessObject) that keeps its project settings itself and edits
/// them in its own properties editor, rather than through a settings file that the IDE reads and
/// writes: the smart terminal, the build and the properties commands ask it for the settings and
/// hand it their changes.
/// </summary>
internal interface PresetsService
{
	/// <summary>
	/// The handler called when the project's settings (and so the title of its windows) change.
	/// </summary>
	void SetTitleUpdater(EventHandler handler);

	VisualGDBProjectSettings2 GetSettings();

	/// <summary>
	/// What the IDE knows of the configuration (null: the active one) for editing its properties.
	/// </summary>
	IDELevelProjectInfoForPropertyEditing ComputeIDELevelProjectInfo(DeviceInfo configuration);

	/// <summary>
	/// Marks the project modified after its settings were changed in place.
	/// </summary>
	void OnPropertiesModified();

	void SaveProject();

	/// <summary>
	/// Saves the project only when its settings were changed since it was saved.
	/// </summary>
	void SaveIfAdjusted();

	/// <summary>
	/// Opens the project's properties editor at the page of that type (null: the first one).
	/// </summary>
	void ShowProjectPropertiesPage(Type pageType, bool modal);

	string[] GetPropertyValues(string settingName);

	string GetFilePath();

	/// <summary>
	/// The properties editor that is open for the project (null once it closes).
	/// </summary>
	void SetActiveEditor(IProjectSettingsEditor editor);

	/// <summary>
	/// Opens the terminal of the device the project is programmed to (the Arduino menu's serial
	/// monitor command calls it): BuildSystemBase.OpenDeviceTerminal.
	/// </summary>
	void Close();
}
