/*
 * A wizard page lets the user pick a toolchain, a target and an SDK, and checks those choices
 * before the wizard moves on. The code-behind passes button clicks and target double-clicks to a
 * nested controller, which holds the page state and raises property-change notifications. The
 * controller gets a toolchain selection controller from the current target list source and listens
 * to its changes. It passes each selected managed toolchain on to the SDK selector. Changes to the
 * target, the SDK error or the toolchain re-raise the inputs-valid event, and the toolchain choice
 * is saved only when moving forward.
 */
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.Portable.Embedded.Models;
using ITargetListSource = VisualGDB.GUI.Portable.Embedded.Models.ITargetListSource;
using VisualGDB.WPF.Wizards.Embedded;

namespace VisualGDB.GUI.Portable.Wizards
{
	/// <summary>
	/// Interaction logic for ToolchainAndPlatformPage.xaml
	/// </summary>
	internal partial class ToolchainAndPlatformPage : UserControl 
	{
		public ToolchainAndPlatformPage()
		{
			// The controller is created before InitializeComponent, so it is already set while the
			// markup is loaded.
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }
		private void ShowToolchainDocumentation_Click(object sender, RoutedEventArgs e)
		{
			Controller.Targets?.OpenToolchainDocumentation();
		}

		private void TargetSelector_ItemDoubleClick(object sender, EventArgs e)
		{
			Controller.RequestNextPage();
		}

		private void RescanToolchains_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// An exception from either call is shown in a dialog in place of the success
				// message.
				AppHost.Reset2();
				Controller.RescanToolchains();
				Dialogs2.ShowMessage("Successfully updated the toolchain list.");
			}
			catch(Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}

		public class ControllerImpl : WizardPageController
		{
            bool _ShowToolchainWarning;
            string _Filter;
			ITargetListSource _Targets;
			SelectableTarget _SelectedTarget;
			ISimpleSDKSelector _SDKSelector;
			ToolchainSelectionController _ToolchainController;

			public ControllerImpl(UserControl control) : base(control, "Toolchain")
			{
			}

			public override void PreparePage(PageActivationMode activationMode)
			{
				base.PreparePage(activationMode);
				// A rescan happens only on a normal show and only while no controller exists, so
				// coming back to the page keeps the earlier toolchain selection.
				if (activationMode == PageActivationMode.PageShownNormally && ToolchainController == null)
					RescanToolchains();
            }

			public override void CommitPage(PageCommitMode commitMode)
			{
				base.CommitPage(commitMode);
				// Only moving forward saves the selection; other commit modes store nothing.
				if(commitMode == PageCommitMode.NextPageSelected)
					ToolchainController?.SaveToRegistry();
            }

			/// <summary>
			/// Checks run in order and the first failure wins; for example, a selected toolchain
			/// that is not a ManagedToolchain makes ManagedToolchain null and yields "Please select
			/// a toolchain".
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (ManagedToolchain == null)
					return "Please select a toolchain";

				if(SelectedTarget == null && !HasNoTargets)
					return "Please select a valid target";

				string sdkError = _SDKSelector?.Error;
				if (!string.IsNullOrEmpty(sdkError))
					return sdkError;

				return base.CheckInputsAndReturnErrorIfAny();
			}

            public bool ShowToolchainWarning
            {
                get { return _ShowToolchainWarning; }
                set { _ShowToolchainWarning = value; OnPropertyChanged(nameof(ShowToolchainWarning)); }
            }

			public string Filter 
			{
				get => _Filter;
				set {
					_Filter = value;
					OnPropertyChanged(nameof(Filter));
				}
			}

			/// <summary>
			/// True when Targets or its PlatformListHint is null, and then a null SelectedTarget
			/// passes validation.
			/// </summary>
			public bool HasNoTargets => Targets?.PlatformListHint == null;

			public ITargetListSource Targets
			{
				get
				{
					return _Targets;
				}
				set
				{
					_Targets = value;
					OnPropertyChanged(nameof(Targets));
					// HasNoTargets is derived from Targets, so it is notified here too.
					OnPropertyChanged(nameof(HasNoTargets));
				}
			}

			public SelectableTarget SelectedTarget
			{
				get { return _SelectedTarget; }
				set
				{
					_SelectedTarget = value;
					OnPropertyChanged(nameof(SelectedTarget));
					RaiseInputsValidChangedEvent();
				}
			}

			public ISimpleSDKSelector SDKSelector
			{
				get { return _SDKSelector; }
				set
				{
					// The old selector is unsubscribed first, so its later error changes no longer
					// revalidate this page.
					if (_SDKSelector != null)
						_SDKSelector.ErrorChanged -= _SDKSelector_ErrorChanged;
					_SDKSelector = value;
					if (_SDKSelector != null)
						_SDKSelector.ErrorChanged += _SDKSelector_ErrorChanged;
					OnPropertyChanged(nameof(SDKSelector));
					var toolchain = ToolchainController?.SelectedToolchain as ManagedToolchain;
					// A new selector is told the current managed toolchain at once; this is
					// skipped when there is none.
					if (toolchain != null)
						value?.OnToolchainChanged(toolchain);
				}
			}

			private void _SDKSelector_ErrorChanged(object sender, EventArgs e)
			{
				RaiseInputsValidChangedEvent();
			}

			public ToolchainSelectionController ToolchainController
			{
				get { return _ToolchainController; }
				set
				{
					if (_ToolchainController != null)
						_ToolchainController.PropertyChanged -= ToolchainController_PropertyChanged;
					_ToolchainController = value;
					if (value != null)
						value.PropertyChanged += ToolchainController_PropertyChanged;
					OnPropertyChanged(nameof(ToolchainController));
					// Calling the handler directly syncs validation, the SDK selector and the
					// warning with the new controller. When the value is null, the SDK selector
					// gets a null toolchain and the warning is shown.
					ToolchainController_PropertyChanged(null, null);
				}
			}

			public ManagedToolchain ManagedToolchain { get { return ToolchainController?.SelectedToolchain as ManagedToolchain; } }

			private void ToolchainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
                RaiseInputsValidChangedEvent();
                var t = ToolchainController?.SelectedToolchain as ManagedToolchain;
				_SDKSelector?.OnToolchainChanged(t);
				// The warning shows whenever the selection is not managed or any link in
				// BSPToolchain.Toolchain is null.
				if (t?.BSPToolchain?.Toolchain  != null)
					ShowToolchainWarning = false;
                else
                    ShowToolchainWarning = true;
            }

            internal void RequestNextPage()
			{
				RequestNextOrFinish();
			}

			internal void RescanToolchains()
			{
				// When Targets is null the controller becomes null, so ManagedToolchain is null
				// and validation fails.
				ToolchainController = Targets?.CreateToolchainController();
            }
        }
	}
}
