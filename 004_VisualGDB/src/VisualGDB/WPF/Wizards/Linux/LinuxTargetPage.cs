/*
 * Sets up the Linux target wizard page from a chosen project type. It stores the validator,
 * project directory, language standard and build-system choices, then derives the starting tool
 * flags. When a user template carries project settings, it also preselects the build location,
 * toolchain and deployment target from them.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Common;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Commands;
using System;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for TargetPage.xaml
	/// </summary>
	partial class LinuxTargetPage : UserControl
	{
		public partial class ControllerImpl : WizardPageController
		{
			public void ApplyProjectType(LinuxProjectType type, TestableLinuxPackage[] requiredPackages, IToolchainValidator projectHelper, string projectDir, CLanguageStandard languageStd, LinuxUserProjectTemplate template, bool useMSBuild, bool useNinja)
			{
				BuildOnWindowsEnabled = true;
				_ProjectHelper = projectHelper;
				_ProjectDir = projectDir;
				_LanguageStd = languageStd;

				_UseMSBuild = useMSBuild;
				_UseNinja = useNinja;

				// The build settings link appears only when a validator with a non-null identifier
				// is given, and that identifier becomes the link text.
				if (_ProjectHelper != null && _ProjectHelper.Identifier != null)
				{
					ShowBuildSettingsLink = true;
					BuildSettingsConfigText = _ProjectHelper.Identifier;
				}
				else
					ShowBuildSettingsLink = false;

				_RequiredPackages = requiredPackages;

				_ToolchainTestResult = null;
				// Flags come from the template's build settings when present, otherwise from the
				// defaults, and are passed through Merge(null) in both cases.
				_ToolFlags = (template?.BuildSettings?.Flags ?? ToolFlags.Default).Merge(null);

				// The language standard changes the flags only when there is no template, so a
				// template's own flags are kept as they are.
				if (template == null && _LanguageStd != null)
				{
					_LanguageStd.Apply(ref _ToolFlags);
				}

				if (template?.ProjectSettings == null)
					return;

				// A valid build host selects building on that remote machine; otherwise the build
				// is done on Windows with a cross toolchain.
				if (RemoteHostSettings.IsValid(template.ProjectSettings.BuildHost))
				{
					BuildOnLinux = true;
					BuildComputer = template.ProjectSettings.BuildHost;

					var remoteType = AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(template.ProjectSettings.BuildHost, null, template.ToolchainID, ToolchainType.Linux, ContextFlags.Default);
					_RemoteToolchainController?.SelectSpecificToolchain(remoteType);
				}
				else
				{
					BuildOnWindows = true;

					var toolchainType = AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(template.ProjectSettings.BuildHost, null, template.ToolchainID, ToolchainType.Linux, ContextFlags.Default);
					if (toolchainType != null)
						CrossToolchainController?.SelectSpecificToolchain(toolchainType);
				}

				AutoTestSettings = !template.ProjectSettings.SkipDeploymentTests;

				CrossDeploymentComputer = template.ProjectSettings.DeploymentHost;
				// The template's deployment directory replaces the cross deployment target only
				// when it is set.
				if (template.DeploymentDir != null)
					CrossDeploymentTarget = template.DeploymentDir;

				// gdbserver is enabled only for a valid deployment host, which then also becomes
				// the deployment computer.
				if (RemoteHostSettings.IsValid(template.ProjectSettings.DeploymentHost))
				{
					UseGdbserver = true;
					DeploymentComputer = template.ProjectSettings.DeploymentHost;

					if (template.DeploymentDir != null)
						RemoteDeploymentPath = template.DeploymentDir;
				}
				else
					UseGdbserver = false;
			}
		}
	}
}
