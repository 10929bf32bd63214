/*
 * Declares a register tree node that exposes a single bit as a nullable boolean and raises
 * property change notifications.
 */
using System;
using System.ComponentModel;

namespace VisualGDB.GUI.Portable.Embedded.PeripheralRegisters
{
    public interface ISingleBitSubRegisterNode : IHardwareRegisterNode, INotifyPropertyChanged
    {
        Nullable<bool> BoolValue { get; set; }
    }
}
