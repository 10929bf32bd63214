using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Add_In;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Windows
{
	/// <summary>
	/// Interaction logic for PythonWizardPage.xaml: the page of the Windows wizard that a Python module
	/// project shows, for the interpreter that loads the module under the debugger.
	/// </summary>
	internal partial class PythonWizardPage : UserControl
	{
		public PythonWizardPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WizardPageController
		{
			string _PythonExecutable;
			RemoteHostSettings _Host;

			public ControllerImpl(UIElement control) : base(control, "Python")
			{
			}

			public string PythonExecutable
			{
				get => _PythonExecutable;
				set
				{
					_PythonExecutable = value;
					OnPropertyChanged(nameof(PythonExecutable));
					RaiseInputsValidChangedEvent();
				}
			}

			public bool StepAndBreakpointSupport { get; set; } = true;
			public bool StopAtExceptions { get; set; } = true;
			public bool StopAtFirstStatement { get; set; }

			/// <summary>
			/// Sets the machine (null: this one) and the toolchain the module is built with; an empty
			/// interpreter path (or, with overwrite, any) becomes the python.exe beside the
			/// toolchain's compiler when there is one.
			/// </summary>
			public void SetGlobalSettings(RemoteHostSettings host, ManagedToolchain toolchain, bool overwrite)
			{
				_Host = host;
				if (toolchain == null || (!overwrite && !string.IsNullOrEmpty(PythonExecutable)))
					return;
				string gcc = toolchain.Evaluate(null, default(EvaluationContext2))?.GetToolPath(KnownToolchainTool.GCC, false);
				string candidate = gcc == null ? null : Path.Combine(Path.GetDirectoryName(gcc), "python.exe");
				if (candidate != null && (host != null || File.Exists(candidate)))
					PythonExecutable = candidate;
			}

			/// <summary>
			/// The Python debugging settings of the new project; the interpreter runs on the machine
			/// that runs GDB.
			/// </summary>
			public ProgramQuickDebugSettings.PythonDebugSettings Settings => new ProgramQuickDebugSettings.PythonDebugSettings
			{
				PythonExecutable = PythonExecutable,
				PythonExeOnGDBMachine = PythonExecutable,
				StepAndBreakpointSupport = StepAndBreakpointSupport,
				StopAtExceptions = StopAtExceptions,
				StopAtFirstStatement = StopAtFirstStatement,
			};

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrEmpty(PythonExecutable))
					return "Please specify the Python interpreter.";
				if (_Host == null && !File.Exists(PythonExecutable))
					return PythonExecutable + " does not exist";
				return base.CheckInputsAndReturnErrorIfAny();
			}
		}
	}
}
