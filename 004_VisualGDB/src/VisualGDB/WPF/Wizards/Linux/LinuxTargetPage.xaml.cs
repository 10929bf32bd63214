/*
 * Restores this wizard page's saved build mode and build computer when the wizard first loads,
 * then hands off to the base page preparation.
 */
using System.Windows.Controls;
using System.Linq;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable;

namespace VisualGDB.WPF.Wizards.Linux
{
	internal partial class LinuxTargetPage : UserControl
	{
		public LinuxTargetPage()
		{
			InitializeComponent();
			// One controller instance is both the binding source and the exposed property.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public partial class ControllerImpl : WizardPageController
		{
			readonly LinuxTargetPage _Control;

			public ControllerImpl(LinuxTargetPage control) : base(control, "Building and debugging")
			{
				_Control = control;
			}

			public override void PreparePage(PageActivationMode activationMode)
			{
				if (activationMode == PageActivationMode.WizardLoading)
				{
					// 1 selects Windows, 2 selects LXSS; 0, a missing value or any other number
					// falls back to Linux.
					switch (_GeneralRegKey.GetIntValue("CrossCompile", 0))
					{
						case 1:
							BuildOnWindows = true;
							break;
						case 2:
							UseLXSS = true;
							break;
						default:
							BuildOnLinux = true;
							break;
					}
					// Called only after the mode is restored.
					UpdateDebuggingScheme();

					string computerName = _RegKey.GetDefaultValue() as string;
					if (computerName != null)
						_Control.rheBuildComputer.TrySelectMatchingEntry(computerName);
				}
				// This and the visibility refresh run on every activation, not just wizard
				// loading.
				base.PreparePage(activationMode);
				RaiseUpdatePageVisibilityEvent();
			}
		}
	}
}
