/*
 * Contracts for listed debug methods and devices: each has a name, an interface hint, an editable
 * tag and an icon, and devices add a serial number, an instance ID and a tag-editing state.
 */
using VisualGDBExtensibility;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.GUI.Portable.Debugging.SettingsEditors {
    public interface IDebugMethodOrDeviceItem {
        string Name { get; }
        string InterfaceHint { get; }
        string Tag { get; set; }
        DebugMethodSettingsControl.ControllerImpl.DebugMethodIcon Icon { get; }
    }

    public interface IDebugDeviceItem : IDebugMethodOrDeviceItem {
        string SerialNumber { get; }
        bool HasTag { get; }
        bool IsEditingTag { get; set; }
        string InstanceID { get; }
    }
}
