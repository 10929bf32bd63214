using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// The project's settings as the IDE's trackers, commands and properties editor use them: the
/// members of PresetsService, which the projects that keep their settings in their own project
/// file and edit them in their own designer declare (the code-model projects: BuildSystemBase and
/// XilinxVitisProject).
/// </summary>
partial class CMakeProjectModel
{
	EventHandler _SettingsChangedHandler;

	/// <summary>
	/// The handler that the IDE's project tracker gives: it is called when the project's settings
	/// were changed and the project reads its model again with them (UpdateProjectSettings).
	/// </summary>
	public void SetTitleUpdater(EventHandler handler) => _SettingsChangedHandler = handler;

	protected void OnSettingsReloaded() => _SettingsChangedHandler?.Invoke(this, EventArgs.Empty);

	public VisualGDB.VisualGDBProjectSettings2 GetSettings() => ProjectSettings;

	public VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing ComputeIDELevelProjectInfo(DeviceInfo configuration) => GetPropertyEditingInfo(configuration);

	/// <summary>
	/// The settings were changed in place (by the smart terminal or a launch): they are written
	/// with the next SaveIfAdjusted or SaveProject.
	/// </summary>
	public void OnPropertiesModified() => SettingsChangePending = true;

	public void SaveProject() => CommitSettingsChange();

	public void SaveIfAdjusted()
	{
		if (SettingsChangePending)
			CommitSettingsChange();
	}

	/// <summary>
	/// The values of a project setting: given a file extension (".h"), the project's files with
	/// that extension.
	/// </summary>
	public string[] GetPropertyValues(string settingName) => GetFilesWithExtension(settingName);

	public string GetFilePath() => ProjectFilePath;

	/// <summary>
	/// The properties editor that is open for the project (ProjectPropertiesPane), null when none is.
	/// </summary>
	public IProjectSettingsEditor ActiveEditor { get; private set; }

	public void SetActiveEditor(IProjectSettingsEditor editor) => ActiveEditor = editor;

	/// <summary>
	/// The editor factory of the project's properties designer: the DesignerFactoryType of the
	/// service the IDE's project factory made the project with; null for a project the IDE edits
	/// through its own property pages. The IDE's project node reports it as the project's designer
	/// (ProjectHierarchy.ProjectType: SupportsProjectDesigner, ProjectDesignerEditor).
	/// </summary>
	public virtual Type PropertiesDesignerType => null;

	/// <summary>
	/// The GUID of the editor factory of that designer, as the IDE's project node reports it for
	/// the project's designer editor (what the IDE opens for the project's Properties command);
	/// empty for a project without a designer of its own.
	/// </summary>
	public Guid GetPropertiesDesignerEditor() => PropertiesDesignerType?.GUID ?? Guid.Empty;

	Type _RequestedPropertiesPage;

	/// <summary>
	/// The page that ShowProjectPropertiesPage asked the designer to show; the designer's edit
	/// model takes it once (CMakeProjectDescriptor.CreateModel), later ones open at the first page.
	/// </summary>
	public Type TakeRequestedPropertiesPage()
	{
		var pageType = _RequestedPropertiesPage;
		_RequestedPropertiesPage = null;
		return pageType;
	}

	/// <summary>
	/// Opens the project file in the project's properties designer (an open one is brought to the
	/// front), at the page of that type. The designer is a document window of the IDE, modal or not.
	/// </summary>
	public void ShowProjectPropertiesPage(Type pageType, bool modal)
	{
		Type designer = PropertiesDesignerType ?? throw new NotSupportedException(System.IO.Path.GetFileName(ProjectFilePath ?? "") + " has no properties designer of its own");
		// A designer that is open already keeps the page it shows; the request is for a new one.
		_RequestedPropertiesPage = ActiveEditor == null ? pageType : null;
		VsShellUtilities.OpenDocumentWithSpecificEditor(ServiceProvider.GlobalProvider, ProjectFilePath, designer.GUID, VSConstants.LOGVIEWID_Primary, out _, out _, out var frame);
		frame?.Show();
	}
}
