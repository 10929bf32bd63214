using System;
using BSPEngine;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualTTY.DeviceTerminal;

namespace GardaTec.Terminal.LowLevel
{
	/// <summary>
	/// The raw (COM port or TCP) terminal as a portable tool window: the model that the package's
	/// RawTerminalToolWindow hosts. The window shows a RawTerminalToolControl; the model connects it
	/// with the settings it is given and follows its title (the connection name).
	/// </summary>
	public static class LowLevelTerminalToolControl
	{
		public class ModelImpl : IPortableToolWindow
		{
			readonly RawTerminalToolControl _Control;
			readonly IVariableExpander _Expander;

			/// <summary>
			/// With initial settings the terminal connects at once; the window opened from its menu
			/// command gets none and waits for Initialize. The services and the IDE are those of the
			/// package; the terminal itself needs neither.
			/// </summary>
			public ModelImpl(ServiceContainer services, IGenericIDEWithGUI ide, DeviceTerminalSettings settings, VisualGDBProjectSettings2 projectSettings, IVariableExpander expander)
			{
				_Expander = expander;
				_Control = new RawTerminalToolControl();
				_Control.TitleChanged += (s, e) =>
				{
					// An empty connection name keeps the window's own caption.
					Name = string.IsNullOrEmpty(e.NewText) ? DefaultName : e.NewText;
					TitleChanged?.Invoke(this, EventArgs.Empty);
				};

				if (settings != null)
					_Control.Initialize(settings, projectSettings, null, expander);
			}

			const string DefaultName = "Raw Terminal";

			public string Name { get; private set; } = DefaultName;

			public object Control => _Control;

			public event EventHandler TitleChanged;

			/// <summary>
			/// The connection behind the window: reconnecting, disconnecting while a programmer uses
			/// the port.
			/// </summary>
			public DeviceTerminalController InnerController => _Control.Controller;

			/// <summary>
			/// Connects the terminal to the device of the settings, replacing any earlier
			/// connection.
			/// </summary>
			public void Initialize(ITerminalSettings settings)
			{
				if (settings == null)
					throw new ArgumentNullException(nameof(settings));
				_Control.Initialize(settings.Settings, settings.ProjectSettings, settings.BoardResetSequence, _Expander);
			}

			/// <summary>
			/// A focused window gives the keyboard to the terminal.
			/// </summary>
			public void OnFocusStateChanged(FocusState newState)
			{
				if (newState == FocusState.Focused)
					_Control.Controller.TerminalControl.Focus();
			}
		}
	}
}
