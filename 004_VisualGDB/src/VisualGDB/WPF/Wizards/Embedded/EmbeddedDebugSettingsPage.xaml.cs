/*
 * Wizard page where the user picks an embedded debug method, plus optional FLASH patching and
 * software tracing. The nested controller wraps the debug settings control and serves as the
 * page's data context. ApplyState loads the MCU and the template's method and decides whether
 * tracing is supported. Method changes refresh the patcher list and hints, and SelectedDebugMethod
 * builds the final result. Checkbox changes made by the user are kept as explicit values; these
 * override defaults derived from preferences and are saved back only when the wizard completes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF;

// ReSharper disable MemberInitializerValueIgnored

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// Interaction logic for EmbeddedDebugSettingsPage.xaml
	/// </summary>
	partial class EmbeddedDebugSettingsPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public EmbeddedDebugSettingsPage()
		{
			InitializeComponent();
			// InitializeComponent must run first, because the controller constructor reads
			// embeddedDebugSettingsControl1. The controller doubles as DataContext, so the XAML
			// bindings target its properties.
			DataContext = Controller = new ControllerImpl(this);
		}

		public class ControllerImpl : WizardPageController
		{
			private readonly Preferences _Preferences;
			private readonly DebugMethodSettingsControl settingsControl;

			public ControllerImpl(EmbeddedDebugSettingsPage control) : base(control, "Debug Method")
			{
				_Preferences = new Preferences();
				settingsControl = control.embeddedDebugSettingsControl1;

				settingsControl.SettingsChanged += EmbeddedDebugSettingsControl1_SettingsChanged;
			}

			/// <summary>
			/// A new object is built on every read. Patcher settings are included only when
			/// patching is enabled, a patcher is selected and LivePatchingHint is non-null. For
			/// example, with tracing off and no software-breakpoint capability, the hint is null
			/// and no patcher settings are produced.
			/// </summary>
			internal DebugMethodWithAdditionalSettings SelectedDebugMethod => new DebugMethodWithAdditionalSettings
			{
				Method = settingsControl.ConfiguredMethod,
				FLASHPatchingSettings = EnableFLASHPatching && LivePatchingHint != null && SelectedPatcher != null ? new FLASHPatcherSettings { ID = SelectedPatcher?.UniqueID } : null,
				TracingSettings = SupportsSoftwareTracing && EnableSoftwareTracing ? new EmbeddedSoftwareTracingSettings
				{
					TraceWhileDebugging = true,
					// The wizard knows no symbols yet: the work area goes at the end of RAM, as the
					// tracing property page places it by default.
					WorkArea = new EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AtEndOfRAM { WorkAreaSize = TracingBufferSize }
				} : null
			};

			private void EmbeddedDebugSettingsControl1_SettingsChanged(object sender, EventArgs e)
			{
				RaiseInputsValidChangedEvent();
			}

			internal void ApplyState(BSPEngine.LoadedBSP.ConfiguredMCU mcu, EmbeddedUserProjectTemplate projectTemplate, IAdvancedProjectDebugContext dctx)
			{
				// Stays default when there is no template or it has no debug settings; that
				// default is then passed to Initialize.
				DebugMethodReference current = default(DebugMethodReference);
				if(projectTemplate?.DebugSettings != null)
					current = projectTemplate.DebugSettings.DebugMethod;

				_MCU = mcu;

				if (FeatureFlags.IsEnabled(FeatureFlags.Feature.SoftwareTracing, false))
				{

					var target = mcu?.BSP?.Toolchain?.Toolchain?.GNUTargetID;
					// Any null along the toolchain chain yields a null target, so tracing is
					// reported as unsupported.
					SupportsSoftwareTracing = target != null && KnownDataFiles.TraceablePlatforms.Value.Any(p => p.EmbeddedTargets?.Contains(target) == true);
				}
				else
					SupportsSoftwareTracing = false;

				// Called without the explicit flag, so the stored preference is not recorded as a
				// user choice. It also recomputes the FLASH patching default.
				DoEnableSoftwareTracing(SupportsSoftwareTracing ? _Preferences.EnableSoftwareTracing : false);
				TracingBufferSize = _Preferences.TracingBufferSize;

				settingsControl.Initialize(mcu, current, dctx, null);

				RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// The null-method check runs before delegating to the control's own validation.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (settingsControl.ConfiguredMethod == null)
					return "Please select a debugging method";

				return settingsControl.ValidateSettings();
			}

			private void embeddedDebugSettingsControl1_DebugMethodChanged(object sender, EventArgs e)
			{
				RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// The field initializers give starting values. Section "Wizards\\Embedded" is passed
			/// to the base store.
			/// </summary>
			private class Preferences : SettingsStoreBase
			{
				public bool EnableSoftwareTracing = true;
				public bool EnableFLASHPatching = true;
				public int TracingBufferSize = 4096;
				public Preferences() : base("Wizards\\Embedded") { }
			}


			/// <summary>
			/// Defaults are saved only when the wizard finishes and a BSP is loaded. Only explicit
			/// choices overwrite stored flags, so an untouched checkbox keeps its old preference.
			/// The buffer size is stored only when tracing is on.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode)
			{
				if (commitMode == PageCommitMode.WizardCompleting)
				{
					if (_MCU?.BSP != null)
					{
						settingsControl.SaveDefaults();
						if (_EnableFLASHPatchingExplicitly.HasValue)
							_Preferences.EnableFLASHPatching = _EnableFLASHPatchingExplicitly.Value;
						if (_EnableSoftwareTracingExplicitly.HasValue)
							_Preferences.EnableSoftwareTracing = _EnableSoftwareTracingExplicitly.Value;
						if (EnableSoftwareTracing)
							_Preferences.TracingBufferSize = TracingBufferSize;
						_Preferences.Save();
					}
				}

				base.CommitPage(commitMode);
			}
			public override void PreparePage(PageActivationMode activationMode)
			{
				base.PreparePage(activationMode);
				// Device auto-selection happens only for a normal page show.
				if (activationMode == PageActivationMode.PageShownNormally)
				{
					settingsControl.AutoSelectDevice();
				}
			}
			private BSPEngine.LoadedBSP.ConfiguredMCU _MCU;
			private bool _SupportsSoftwareTracing;
			public bool SupportsSoftwareTracing { get { return _SupportsSoftwareTracing; } private set { _SupportsSoftwareTracing = value; OnPropertyChanged(nameof(SupportsSoftwareTracing)); } }
			private bool _EnableSoftwareTracing;
			/// <summary>
			/// Setting the property from the UI marks the value as explicit, which then overrides
			/// the derived default.
			/// </summary>
			public bool EnableSoftwareTracing { get { return _EnableSoftwareTracing; } set { DoEnableSoftwareTracing(value, true); } }
			private void DoEnableSoftwareTracing(bool enable, bool explicitly = false)
			{
				_EnableSoftwareTracing = enable;
				UpdateFLASHPatchingSetting();
				OnPropertyChanged(nameof(EnableSoftwareTracing));
				OnPropertyChanged(nameof(LivePatchingHint));
				if (explicitly)
					_EnableSoftwareTracingExplicitly = enable;
			}

			private int _TracingBufferSize;
			public int TracingBufferSize { get { return _TracingBufferSize; } set { _TracingBufferSize = value; OnPropertyChanged(nameof(TracingBufferSize)); } }

			/// <summary>
			/// Null means the user never touched that checkbox.
			/// </summary>
			private bool? _EnableFLASHPatchingExplicitly, _EnableSoftwareTracingExplicitly;
			private bool _EnableFLASHPatching;
			public bool EnableFLASHPatching { get { return _EnableFLASHPatching; } set { DoEnableFLASHPatching(value, true); } }

			private void DoEnableFLASHPatching(bool enable, bool explicitly = false)
			{
				_EnableFLASHPatching = enable;
				OnPropertyChanged(nameof(EnableFLASHPatching));
				if (explicitly)
					_EnableFLASHPatchingExplicitly = enable;
			}

			/// <summary>
			/// A null hint means patching offers no benefit; SelectedDebugMethod relies on this to
			/// drop patcher settings.
			/// </summary>
			public string LivePatchingHint
			{
				get
				{
					if (EnableSoftwareTracing && _SoftwareBreakpointsRecommended)
						return "unlimited software breakpoints, tracepoints without restarting";
					if (EnableSoftwareTracing)
						return "allows setting tracepoints without restarting";
					if (_SoftwareBreakpointsRecommended)
						return "provides unlimited software breakpoints";
					return null;
				}
			}

			private EmbeddedFLASHPatcher[] _FLASHPatchers;

			public EmbeddedFLASHPatcher[] FLASHPatchers
			{
				get { return _FLASHPatchers; }
				private set
				{
					_FLASHPatchers = value;
					OnPropertyChanged(nameof(FLASHPatchers));
				}
			}

			private EmbeddedFLASHPatcher _SelectedPatcher;
			public EmbeddedFLASHPatcher SelectedPatcher
			{
				get { return _SelectedPatcher; }
				set
				{
					_SelectedPatcher = value;
					OnPropertyChanged(nameof(SelectedPatcher));
				}
			}

			private bool _SoftwareBreakpointsRecommended;

			private bool _HasDebugMethod;
			public bool HasDebugMethod { get { return _HasDebugMethod; } private set { _HasDebugMethod = value; OnPropertyChanged(nameof(HasDebugMethod)); } }


			private void UpdateFLASHPatchingSetting()
			{
				// An explicit choice always wins. Otherwise the default needs all three: the
				// preference, either software breakpoints or tracing, and a selected patcher. For
				// example, preference true and tracing on but no patcher gives false.
				DoEnableFLASHPatching(_EnableFLASHPatchingExplicitly ?? (_Preferences.EnableFLASHPatching && (_SoftwareBreakpointsRecommended || EnableSoftwareTracing) && _SelectedPatcher != null));
			}

			public void UpdateAuxiliarySettings()
			{
				try
				{
					var cfg = settingsControl.TryGetConfiguredMethod();
					// A missing configuration or method compares unequal, giving false.
					_SoftwareBreakpointsRecommended = cfg?.Method?.FLASHPatchingCapability == FLASHPatchingCapability.SoftwareBreakpoints;
					HasDebugMethod = cfg != null;
					// The out parameter writes _SelectedPatcher directly and bypasses the setter.
					// That is why SelectedPatcher change notification is raised below. This must
					// precede UpdateFLASHPatchingSetting, which reads the field.
					FLASHPatchers = PatcherFactory.GetApplicablePatchers(_MCU, out _SelectedPatcher);
					UpdateFLASHPatchingSetting();
					OnPropertyChanged(nameof(SelectedPatcher));
					OnPropertyChanged(nameof(LivePatchingHint));
				}
				catch (Exception ex)
				{
					// Errors are shown in a dialog instead of propagating. Assignments made before
					// the failure remain.
					Dialogs2.ReportException(ex);
				}
			}
		}

		private void embeddedDebugSettingsControl1_DebugMethodChanged(object sender, EventArgs e)
		{
			// The page forwards method changes to the controller so breakpoint capability,
			// patchers and hints are recomputed.
			Controller.UpdateAuxiliarySettings();
		}

		private void ShowTracingHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.SoftwareTracing);
		}
	}
}
