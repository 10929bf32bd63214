using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.GUI.Portable.Debugging.SettingsEditors;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Lets the user choose the debug method of an embedded or kernel project from the methods of the
	/// debug packages that match its BSP, the probe it uses, and test the connection.
	/// </summary>
	public partial class DebugMethodSettingsControl : UserControl
	{
		public readonly ControllerImpl Controller;

		public event EventHandler DebugMethodChanged;
		public event EventHandler SettingsChanged;
		/// <summary>
		/// Raised before the stub of the selected method is started for a connection test.
		/// </summary>
		public event EventHandler ConnectionTestStarting;

		public DebugMethodSettingsControl()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		LoadedBSP.ConfiguredMCU _MCU;
		IRemoteHostingContext _RemoteContext;

		/// <summary>
		/// Lists the methods for the device (a kernel context brings its own list and device) and
		/// selects the one the project uses.
		/// </summary>
		public void Initialize(LoadedBSP.ConfiguredMCU mcu, DebugMethodReference current, IAdvancedProjectDebugContext dctx, IRemoteHostingContext remoteContext)
		{
			var kernelContext = dctx as KernelModeEmbeddedDebugContext;
			_MCU = mcu ?? kernelContext?.SynthesizeMCU();
			_RemoteContext = remoteContext;

			var methods = new List<LoadedBSP.LoadedDebugMethod>();
			if (kernelContext?.AllMethods != null)
				methods.AddRange(kernelContext.AllMethods);
			else if (_MCU?.BSP != null)
				methods.AddRange(AppHost.FrameworkCatalog.GetDebugMethodsFor(_MCU.BSP));

			Controller.SetMethods(methods.Where(m => m?.Method != null).Select(m => new ControllerImpl.MethodItem(m)).ToArray(), current);
		}

		/// <summary>
		/// The selected method with the settings it was configured with; null when none is selected.
		/// </summary>
		public ConfiguredDebugMethod ConfiguredMethod => TryGetConfiguredMethod();

		public ConfiguredDebugMethod TryGetConfiguredMethod()
		{
			var item = Controller.SelectedMethod;
			if (item == null)
				return null;
			var reference = new DebugMethodReference { ID = item.Method.Method.ID, Configuration = item.ID == Controller.InitialMethod.ID ? Controller.InitialMethod.Configuration : null };
			return new ConfiguredDebugMethod(item.Method, reference, cd => new GdbStubDebugMethodController(cd));
		}

		/// <summary>
		/// Null when the settings are usable; otherwise the message to show.
		/// </summary>
		public string ValidateSettings()
		{
			var method = Controller.SelectedMethod;
			if (method == null)
				return "Please select a debugging method";
			if (method.Method.Method.SupportedInterfaces?.Length > 0 && Controller.SelectedDevice == null)
				return "Please select a debug probe for " + method.Name;
			return null;
		}

		/// <summary>
		/// Remembers the chosen method as the default for the next project.
		/// </summary>
		public void SaveDefaults()
		{
			var method = Controller.SelectedMethod;
			if (method != null)
				DefaultMethodStore.Save(method.ID);
		}

		/// <summary>
		/// Selects the first probe of the chosen method when none is selected yet.
		/// </summary>
		public void AutoSelectDevice()
		{
			if (Controller.SelectedDevice == null)
				Controller.SelectedDevice = Controller.Devices?.FirstOrDefault();
		}

		void TestConnection_Click(object sender, RoutedEventArgs e)
		{
			var method = ConfiguredMethod;
			if (method == null)
				return;
			ConnectionTestStarting?.Invoke(this, EventArgs.Empty);
			try
			{
				using (var host = new RemoteDebugStartService(_MCU?.BSP?.SystemVariables, _MCU, method, null, _RemoteContext, null))
				using (var stub = method.Controller.StartGDBStub(host, new DebugStartContext { Method = method, RemoteContext = _RemoteContext }))
				{
					if (stub == null)
						Dialogs2.ShowMessage("This debug method does not start a GDB stub, so there is no connection to test.");
					else if (stub.WaitForToolToStart(new ManualResetEvent(false)))
						Dialogs2.ShowMessage("The GDB stub of " + method + " started successfully.");
					else
						Dialogs2.ShowError(stub.TryGetMeaningfulErrorMessageFromStubOutput() ?? "The GDB stub exited before it could accept a gdb connection");
				}
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		static class DefaultMethodStore
		{
			public static void Save(string id)
			{
				using (var key = AppHost.OpenRegistryKey("DebugMethods", true))
					key?.SetValue("LastMethod", id ?? "");
			}

			public static string Load()
			{
				using (var key = AppHost.OpenRegistryKey("DebugMethods", false))
					return key?.GetValue("LastMethod") as string;
			}
		}

		public class ControllerImpl : INotifyPropertyChanged
		{
			readonly DebugMethodSettingsControl _Control;

			public enum DebugMethodIcon
			{
				Generic,
				Probe,
			}

			/// <summary>
			/// One method in the list: its name, the probes it talks to and its icon.
			/// </summary>
			public class MethodItem : IDebugMethodOrDeviceItem
			{
				public readonly LoadedBSP.LoadedDebugMethod Method;

				public MethodItem(LoadedBSP.LoadedDebugMethod method)
				{
					Method = method;
				}

				public string ID => Method.Method.ID;
				public string Name => Method.Method.ToString();
				public string InterfaceHint => Method.Method.SupportedInterfaces?.Length > 0 ? "Supports " + string.Join(", ", Method.Method.SupportedInterfaces.Select(i => i.ID)) : null;
				public string Tag { get; set; }
				public DebugMethodIcon Icon => Method.Method.SupportedInterfaces?.Length > 0 ? DebugMethodIcon.Probe : DebugMethodIcon.Generic;

				public override string ToString() => Name;
			}

			public ControllerImpl(DebugMethodSettingsControl control)
			{
				_Control = control;
			}

			public event PropertyChangedEventHandler PropertyChanged;
			void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

			internal DebugMethodReference InitialMethod { get; private set; }

			public MethodItem[] Methods { get; private set; }

			/// <summary>
			/// Selects the project's method, else the one chosen last time, else the first.
			/// </summary>
			internal void SetMethods(MethodItem[] methods, DebugMethodReference current)
			{
				InitialMethod = current;
				Methods = methods;
				OnPropertyChanged(nameof(Methods));
				var id = current.ID ?? DefaultMethodStore.Load();
				SelectedMethod = methods.FirstOrDefault(m => m.ID == id) ?? methods.FirstOrDefault();
			}

			MethodItem _SelectedMethod;
			public MethodItem SelectedMethod
			{
				get { return _SelectedMethod; }
				set
				{
					_SelectedMethod = value;
					Devices = value?.Method.Method.SupportedInterfaces ?? new ProgrammingInterface[0];
					_SelectedDevice = null;
					OnPropertyChanged(nameof(SelectedMethod));
					OnPropertyChanged(nameof(Devices));
					OnPropertyChanged(nameof(SelectedDevice));
					OnPropertyChanged(nameof(CanTestConnection));
					_Control.DebugMethodChanged?.Invoke(_Control, EventArgs.Empty);
					_Control.SettingsChanged?.Invoke(_Control, EventArgs.Empty);
				}
			}

			public ProgrammingInterface[] Devices { get; private set; }

			ProgrammingInterface _SelectedDevice;
			public ProgrammingInterface SelectedDevice
			{
				get { return _SelectedDevice; }
				set
				{
					_SelectedDevice = value;
					OnPropertyChanged(nameof(SelectedDevice));
					_Control.SettingsChanged?.Invoke(_Control, EventArgs.Empty);
				}
			}

			/// <summary>
			/// Only a method whose controller can test a connection enables the Test button.
			/// </summary>
			public bool CanTestConnection => _Control.ConfiguredMethod?.Controller?.SupportsConnectionTesting == true;
		}
	}
}
