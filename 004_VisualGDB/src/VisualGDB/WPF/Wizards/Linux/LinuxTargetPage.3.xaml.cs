/*
 * Validates the Linux target wizard page, returning the first error message found or null when
 * every check passes. Checks run in order: build mode and toolchain, then deployment target, then
 * automatic test settings.
 */
using ZalmeZa.Commands;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dravidor;
using Dravidor.GUI.Portable.Dialogs;
using System.Windows.Controls.Primitives;
using VisualGDB.Backend;
using Microsoft.Win32;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxTargetPage.xaml
	/// </summary>
	internal partial class LinuxTargetPage : UserControl
	{
		public partial class ControllerImpl : WizardPageController
		{
			public override string CheckInputsAndReturnErrorIfAny()
			{
				bool toolchainExists;

				// Build modes are tried in this order, so if several flags are set only the first
				// true one is validated.
				if (BuildOnWindows)
				{
					if (CrossToolchain == null)
						return "Please select a cross-compiler toolchain";
					else
						toolchainExists = CrossToolchain != null;
				}
				else if(UseLXSS)
				{
					if (LXSSToolchain == null)
						return "Please select a remote toolchain";
					else
						toolchainExists = LXSSToolchain != null;
				}
				else if (BuildOnLinux)
				{
					if (!RemoteHostSettings.IsValid(BuildComputer))
						return "Please select a build computer";
					else
						toolchainExists = RemoteToolchain != null;
				}
				else
					return "Please select how to bulid your project";

				// Only the build-on-Linux branch can leave this false: the build computer is valid
				// but no remote toolchain is chosen.
				if (!toolchainExists)
				{
					return "Please select a remote toolchain";
				}
				

				// With gdbserver, both a deployment computer and a remote path are required;
				// without it, only the cross deployment target is checked.
				if (UseGdbserver)
				{
					if (!RemoteHostSettings.IsValid(DeploymentComputer))
						return "Please select a deployment computer";
						
					else if (string.IsNullOrEmpty(RemoteDeploymentPath))
						return "Please specify a deployment directory";

				}
				else
				{
					
					if (string.IsNullOrEmpty(CrossDeploymentTarget))
						return "Please specify a deployment directory";
				}

				// Runs whatever the gdbserver choice, so both deployment checks may apply.
				if (AutoTestSettings)
				{
					if (!RemoteHostSettings.IsValid(CrossDeploymentComputer))
						return "Please select a deployment computer";

					else if (string.IsNullOrEmpty(CrossDeploymentTarget))
						return "Please specify a deployment directory";
				}

				
				return null;
			}
		}
	}
}
