/*
 * Shows which external tools (git, CMake) a wizard needs but cannot find, with buttons to install
 * or locate them. Setting the Tools flags makes the controller build one check per flag, let
 * FilterToolChecks subscribers edit that list, and then run the checks. The checks that report a
 * missing tool become VisibleChecks, and the first one's message flows out through ErrorChanged
 * into the two-way ErrorMessage property. Running an action reruns the checks, so the list and the
 * error clear once the tool is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MeldeTia.Tools;
using Dravidor.GUI;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.WPF.Wizards.Controls
{
	/// <summary>
	/// Interaction logic for CommonToolLocatorControl.xaml
	/// </summary>
	public partial class CommonToolLocatorControl : UserControl
	{
		public ControllerImpl Controller { get; }

		public CommonToolLocatorControl()
		{
			// Created before InitializeComponent so that Tools changes applied while the XAML
			// loads can already reach it.
			Controller = new ControllerImpl();
			InitializeComponent();
			Controller.ErrorChanged += Controller_ErrorChanged;
		}

		private void Controller_ErrorChanged(string error)
		{
			ParsedBinding.UpdateSource(this, ErrorMessageProperty, error);
		}

		/// <summary>
		/// With the None default, no checks exist and VisibleChecks stays null until Tools is first
		/// set to another value.
		/// </summary>
		public static readonly DependencyProperty ToolsProperty = DependencyProperty.Register("Tools", typeof(CommonTools), typeof(CommonToolLocatorControl), new PropertyMetadata(CommonTools.None));

		public CommonTools Tools
		{
			set => SetValue(ToolsProperty, value);
			get => (CommonTools)GetValue(ToolsProperty);
		}

		public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(CommonToolLocatorControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public string ErrorMessage
		{
			set => SetValue(ErrorMessageProperty, value);
			get => (string)GetValue(ErrorMessageProperty);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Every change rebuilds the check list from scratch, so clearing a flag removes its
			// check.
			if (e.Property == ToolsProperty && e.NewValue is CommonTools tools)
				Controller.UpdateTools(tools);
		}

		public event EventHandler<FilterToolChecksEventArgs> FilterToolChecks
		{
			add => Controller.FilterToolChecks += value;
			remove => Controller.FilterToolChecks -= value;
		}

		public class ControllerImpl : ObservableBase
		{
			List<ICommonToolCheck> _Checks = new List<ICommonToolCheck>();
			public ICommonToolCheck[] VisibleChecks
			{
				get => _VisibleChecks;
				private set
				{
					_VisibleChecks = value;
					OnPropertyChanged(nameof(VisibleChecks));
				}
			}

			ICommonToolCheck[] _VisibleChecks;

			internal void UpdateTools(CommonTools tools)
			{
				_Checks.Clear();

				if (tools.HasFlag(CommonTools.Git))
					_Checks.Add(new GitCheck());

				if (tools.HasFlag(CommonTools.CMake))
					_Checks.Add(new CMakeCheck());

				// Subscribers get the live list and may add or remove checks before they run.
				FilterToolChecks?.Invoke(this, new FilterToolChecksEventArgs { Checks = _Checks });

				RerunChecks();
			}

			public event Action<string> ErrorChanged;


			public void RerunChecks()
			{
				// A check that throws is logged and treated as not missing, so it never blocks the
				// page.
				VisibleChecks = _Checks.ArrayWhere(c =>
				{
					try
					{
						return c.IsToolMissing();
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, $"failed to check {c}");
						return false;
					}
				});
				// Passes null when nothing is missing, which clears ErrorMessage.
				ErrorChanged?.Invoke(VisibleChecks?.FirstOrDefault()?.Message);
			}

			public event EventHandler<FilterToolChecksEventArgs> FilterToolChecks;

			public void RunAction(CommonToolAction action)
			{
				try
				{
					// A null action or handler does nothing, but the checks still rerun. Any
					// exception from the handler or the rerun is shown in a dialog instead of
					// propagating.
					action?.Handler?.Invoke();
					RerunChecks();
				}
				catch (Exception ex)
				{
					Dialogs2.ShowException(ex);
				}
			}

			private class GitCheck : ICommonToolCheck
			{
				public string Message => "Could not find the git executable.";

				public bool IsToolMissing() => GitTools.LocateGit(GitTools.GitToolKind.Autodetect) == null;

				public CommonToolAction[] Actions { get; } = { new CommonToolAction("Locate...", () => GitTools.LocateGit(GitTools.GitToolKind.Interactive)) };
			}

			private class CMakeCheck : ICommonToolCheck
			{
				public string Message => "Could not find CMake executable.";

				public bool IsToolMissing() => !PackageInstaller.AuxiliaryPackages.CMake.TryLocate(out _);

				public CommonToolAction[] Actions { get; } = {
							new CommonToolAction("Install CMake...", () => PackageInstaller.AuxiliaryPackages.CMake.Install()),
							new CommonToolAction("Locate...", () => PackageInstaller.AuxiliaryPackages.CMake.BrowseForLocation()) };
			}
		}

		private void RunAction_Click(object sender, RoutedEventArgs e)
		{
			// Each action button's DataContext is its CommonToolAction; a click from any other
			// element passes null.
			Controller.RunAction((e.OriginalSource as FrameworkElement)?.DataContext as CommonToolAction);
		}
	}

	public class FilterToolChecksEventArgs : EventArgs
	{
		public List<ICommonToolCheck> Checks;
	}
}
