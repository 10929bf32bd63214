using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The Arduino wizard as the IDE's New Project dialog runs it (016 ProjectWizards.cs'
/// ArduinoProjectWizard): ArduinoSketchWizard in the directory the dialog chose, which adds its
/// project to the solution itself.
/// </summary>
public class ArduinoProjectTemplate : WizardRunnerBase
{
	public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 context, string localDirectory, string projectName)
	{
		new ArduinoSketchWizard().Run(context.GetHost(), CreateWizardArguments(localDirectory, projectName));
		return null;
	}
}
