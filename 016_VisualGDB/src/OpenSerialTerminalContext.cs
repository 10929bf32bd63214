/*
 * Opens a device terminal for the clicked project. The project's stored terminal settings are used
 * when present. Otherwise the user picks a COM port, and if auto-open is chosen, the new serial
 * settings are saved into the project and marked dirty. The project settings are passed to the
 * terminal only when they hold the terminal configuration in use. The command is visible and
 * enabled only in the Custom edition.
 */
using System;
using EnvDTE;
using ZalmeZa.Terminal.LowLevel;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualTTY.DeviceTerminal;

partial class AddIn
{
    private class OpenSerialTerminalContext : ContextCommandBase
    {
        private readonly AddIn _Instance;

        public OpenSerialTerminalContext(AddIn parent) : base(parent.Package, ContextCommandId.OpenSerialTerminal)
        {
            _Instance = parent;
        }

        public override void Execute(object obj)
        {
            try
            {
                // A context object that is not a Project throws here and reaches the logging catch
                // below.
                using (var settings = _Instance.WrapProject(obj as Project ?? throw new Exception("Not a project object"), true).OpenSettings(true))
                {
                    DeviceTerminalSettingsEx mode = settings.ProjectSettings.DeviceTerminalSettings;
                    VisualGDBProjectSettings2 associated = settings.ProjectSettings;
                    if (mode == null)
                    {
                        var port = COMPortSelectionWindow.Run("Please select a COM port to open:", true);
                        mode = new DeviceTerminalSettingsEx { Connection = new DeviceTerminalSettings.ConnectionSettings.Serial { ComPortName = port.Port } };
                        if (port.AutoOpen)
                        {
                            settings.ProjectSettings.DeviceTerminalSettings = mode;
                            settings.MarkDirty();
                        }
                        else
                            associated = null;
                    }
                    AppHost.Instance.OpenDeviceTerminal(mode, associated, null, null);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not shown to the user as the other commands do.
                Diagnostics2.Log.Error(ex, "failed to open a serial terminal");
            }
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // The assignment sets enabled and returns the same value, so visibility and enablement
            // always match.
            return enabled = EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false);
        }
    }
}
