using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.WPF.Wizards.Embedded;

/// <summary>
/// The Arduino project wizard that ArduinoProjectTemplate runs: a new sketch (&lt;name&gt;.ino with
/// empty setup and loop functions) in the project directory, with one configuration for the
/// board chosen on its page (the project that ArduinoProject opens).
/// </summary>
public class ArduinoSketchWizard : ProjectWizardBase3<ArduinoWizardState>
{
	public override string Name => "Arduino Project";

	public override string DefaultProjectName => "ArduinoProject";

	protected override VisualGDBProjectSettings2 CreateProjectSettings(ArduinoWizardState input, string projectDir)
	{
		// The Arduino tools build the sketch named after its folder.
		string sketch = Path.Combine(projectDir, Path.GetFileName(projectDir) + ".ino");
		if (!File.Exists(sketch))
			File.WriteAllText(sketch, "void setup()\n{\n}\n\nvoid loop()\n{\n}\n");

		return new VisualGDBProjectSettings2
		{
			Project = new ArduinoProjectSubsystemSettings
			{
				ProjectModeSettings = new ArduinoProjectModeSettings { ProjectGUID = Guid.NewGuid() },
			},
			Build = new ArduinoBuildSubsystemSettings(),
			Debug = new EmbeddedDebugSubsystemSettings(),
			Configurations = new List<VisualGDBConfiguration>
			{
				new VisualGDBConfiguration
				{
					PlatformName = ArduinoProject.ToPlatformName(input.BoardName),
					BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension { BoardID = input.BoardID, Properties = input.BoardProperties },
				},
			},
		};
	}

	protected override bool? CollectUserInput(ArduinoWizardState state, IProjectWizardHost host)
	{
		var boardController = new ArduinoBoardPage().Controller;
		boardController.ExportData += page =>
		{
			state.BoardID = boardController.SelectedBoard?.FQN;
			state.BoardName = boardController.SelectedBoard?.Name;
			state.BoardProperties = boardController.SelectedBoard?.GetDefaultProperties();
		};

		var wizard = new WizardController("New Arduino Project", new WizardPageController[] { boardController }, host.GUIService, 870, 700);
		return wizard.TryRun();
	}
}
