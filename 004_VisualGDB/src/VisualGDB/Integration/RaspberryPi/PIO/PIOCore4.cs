using System;
using System.Linq;
using GardaTec.Abstractions;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    #region Enums

    //These enums and constants come from the RP2040 Datasheet. 
    //https://www.raspberrypi.com/documentation/microcontrollers/silicon.html#rp2040-datasheet
    public enum IRQType //IRQ Flags
    {
        RXNEMPTY = 0,
        TXNFULL = 4,
    }

    public enum FIFOType
    {
        TX = 0,
        RX = 1,
    }

    public enum FIFOFlag //FSTAT
    {
        /// <summary>
        /// Values step by 8, so if they are used as shift counts each flag starts its own byte.
        /// </summary>
        RXFULL = 0,
        RXEMPTY = 8,
        TXFULL = 16,
        TXEMPTY = 24,
    }

    public enum ObservableStateMachineRegister //StateMachine Registers
    {
        PC = 0,
        X = 1,
        Y = 2,
        ISR = 3,
        OSR = 4,
        /// <summary>
        /// Must equal the number of registers above it, so add new registers before it and raise
        /// it.
        /// </summary>
        RegisterCount = 5
    }

    public enum ObservablePIORegister //PIO Global Registers
    {
        PINDIR = 0,
        PINS_OUT = 1,
        PINS_IN = 2,
        Interrupts = 3,
        FLEVEL = 4,
        FSTAT = 5,
        /// <summary>
        /// Add new registers before this member and raise its value to match.
        /// </summary>
        RegisterCount = 6, //This serves as the Observable Counter
    }

    #endregion
}
