/*
 * Register node exposing a settable selection index, known sub-register values and property-change
 * notification.
 */
using System.ComponentModel;

namespace VisualGDB.GUI.Portable.Embedded.PeripheralRegisters
{
    public interface ISubRegisterWithChoiceNode : IHardwareRegisterNode, INotifyPropertyChanged
    {
        int SelectionIndex { get; set; }
        SubRegisterValue[] KnownValues { get; }
    }
}
