using Dravidor.GUI.Portable.Services;
using ZalmeZa.Documents;

namespace GardaTec.Abstractions
{
	/// <summary>
	/// What the IDE gives a project wizard: its GUI, the stored wizard preferences, global
	/// components, and adding the created project to the solution (opening fileToOpen, if given).
	/// </summary>
	public interface IProjectWizardHost
	{
		PortableGUIService GUIService { get; }
		IServiceRegistry Preferences { get; }

		TComponent ProvideGlobalComponent<TComponent>();

		void AddProjectFromFile(DocumentPath projectFile, DocumentPath fileToOpen = default(DocumentPath));
	}
}
