using System;
using System.IO;
using GardaTec.Abstractions;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;

namespace VisualGDB.VSPackage.Wizard.Xilinx
{
	/// <summary>
	/// The Xilinx Vitis project wizard (the IDE's XilinxProjectWizard runs it): the project
	/// directory becomes a Vitis workspace (an existing workspace there is scanned as it is), built
	/// with the Vitis installation found in the settings or located by the user. Platforms, domains
	/// and applications are then added from the workspace's node in the project tree
	/// (PlatformWizardHost, XilinxDomainWizard).
	/// </summary>
	public class XilinxProjectTemplate : ProjectWizardBase3<XilinxWizardState>
	{
		public override string Name => "Xilinx Vitis Project";

		public override string DefaultProjectName => "VitisWorkspace";

		protected override VisualGDBProjectSettings2 CreateProjectSettings(XilinxWizardState input, string projectDir)
		{
			return new VisualGDBProjectSettings2
			{
				Project = new XilinxVitisProjectSubsystemSettings
				{
					ProjectModeSettings = new XilinxVitisProjectModeSettings { ProjectGUID = Guid.NewGuid() },
					VitisVersionHint = input.VitisVersionHint,
				},
				Build = new XilinxVitisBuildSubsystemSettings(),
			};
		}

		/// <summary>
		/// The only input is the Vitis installation: the one of the settings, else one the user
		/// locates (declining throws OperationCanceledException).
		/// </summary>
		protected override bool? CollectUserInput(XilinxWizardState state, IProjectWizardHost host)
		{
			var vitis = VitisToolchain.LocateOrPrompt(null);
			state.VitisVersionHint = Path.GetFileName(vitis.Installation.Directory.TrimEnd('\\', '/'));
			return true;
		}
	}
}
