/*
 * Contract for a peripheral register node shown in a view: name, editable string value, live and
 * read-only flags, transparency, change history, delta text, clipboard line and foreground brush,
 * with change notifications for bindings.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.Portable.Embedded.PeripheralRegisters {
    public interface IHardwareRegisterNode : System.ComponentModel.INotifyPropertyChanged {
        string Name { get; }
        string StringValue { get; set; }

        bool IsTransparent { get; }

        /// <summary>
        /// State and Changes use types nested in the hardware registers tool controller.
        /// </summary>
        HardwareRegistersToolControl.ControllerImpl.ValueState State { get; }
        string DeltaText { get; }

        bool IsLive { get; set; }
        bool IsReadOnly { get; }
        string ClipboardLine { get; }

        System.Windows.Media.Brush Foreground { get; }
        HardwareRegistersToolControl.ControllerImpl.RegisterOrSubregisterNode.ChangeRecord[] Changes { get; }
    }
}
