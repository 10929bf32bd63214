using System;
using System.Collections.Generic;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// Steps the paused state machines of one PIO block of the RP2040 one instruction at a time and
    /// records the block's state after each step. The PIO has no single-step mode, so each stepped
    /// state machine is made to run the instruction at its program counter through SMx_INSTR (which
    /// works while it is disabled) and its program counter is then moved on with a forced JMP to the
    /// next address (or the wrap bottom), unless the instruction moved it itself or stalled.
    /// Signal overrides are forced onto the GPIO inputs (IO_BANK0 GPIOx_CTRL.INOVER) for the cycles
    /// they cover and the pins' own settings are put back after the step.
    /// </summary>
    public class CycleReconstructor
    {
        // PIO registers (offsets from the block's base).
        public const int FSTAT = 0x04, FLEVEL = 0x0c, IRQ = 0x30, DBG_PADOUT = 0x3c, DBG_PADOE = 0x40, DBG_CFGINFO = 0x44, INTR = 0x128;
        // State machine registers: SM0_CLKDIV at 0xc8, the next state machine's 0x18 further on.
        public const int SM0_EXECCTRL = 0xcc, SM0_ADDR = 0xd4, SM0_INSTR = 0xd8, SM0_PINCTRL = 0xdc, SMStride = 0x18;
        // The pins' input values (SIO GPIO_IN) and their controls (IO_BANK0 GPIOx_CTRL, 8 bytes apart).
        public const uint SIO_GPIO_IN = 0xd0000004, IO_BANK0_GPIO0_CTRL = 0x40014004;
        public const int GPIOCount = 30;

        const uint EXECCTRL_EXEC_STALLED = 1u << 31, EXECCTRL_SIDE_EN = 1u << 30;
        const int MaxStepCycles = 1000;

        readonly GdbCompletionHost _Host;
        readonly ILegacyMemoryAccessor _Memory;
        readonly uint _Base;
        readonly int _StateMachineCount;

        public CycleReconstructor(GdbCompletionHost host, ILegacyMemoryAccessor memory, uint baseAddress)
        {
            _Host = host;
            _Memory = memory;
            _Base = baseAddress;
            _StateMachineCount = (int)((ReadRegister(DBG_CFGINFO) >> 8) & 0xF);
        }

        /// <summary>
        /// The most cycles that one Step call runs (each costs several debug-port accesses per state machine).
        /// </summary>
        public int GetMaxStepCycles() => MaxStepCycles;

        uint Read(uint address) => BitConverter.ToUInt32(_Memory.ReadMemory3(address, 4, false), 0);
        void Write(uint address, uint value) => _Memory.WriteMemory(address, BitConverter.GetBytes(value));
        uint ReadRegister(int offset) => Read(_Base + (uint)offset);
        void WriteRegister(int offset, uint value) => Write(_Base + (uint)offset, value);

        /// <summary>
        /// Records the block's state as it is now (the state machines in stateMachineMask are the
        /// ones the debugger follows), as the entry of a pause or a restart.
        /// </summary>
        public IndividualCycleData Halt(uint stateMachineMask, PioStepOutcome outcome) => RecordCycle(stateMachineMask, new bool[_StateMachineCount], outcome);

        /// <summary>
        /// Runs up to numCycles instructions (no more than GetMaxStepCycles) on each state machine of
        /// stateMachineMask and yields the block's state after each. overrides[i] holds the input
        /// levels forced during the i-th cycle (null or shorter: none). The CPU must be stopped.
        /// </summary>
        public IEnumerable<IndividualCycleData> Step(int numCycles, uint stateMachineMask, PioSignalOverrideSet.PinLevel[][] overrides)
        {
            if (_Host?.Session != null && _Host.Session.IsRunning)
                yield break;
            int cycles = Math.Min(numCycles, GetMaxStepCycles());
            var savedControls = new Dictionary<int, uint>();
            try
            {
                for (int cycle = 0; cycle < cycles; cycle++)
                {
                    if (overrides != null && cycle < overrides.Length && overrides[cycle] != null)
                        foreach (var level in overrides[cycle])
                            ForceInput(level, savedControls);

                    var stalled = new bool[_StateMachineCount];
                    for (int sm = 0; sm < _StateMachineCount; sm++)
                        if ((stateMachineMask & (1u << sm)) != 0)
                            stalled[sm] = StepStateMachine(sm);

                    yield return RecordCycle(stateMachineMask, stalled, Array.IndexOf(stalled, true) >= 0 ? PioStepOutcome.Timeout : PioStepOutcome.Stepped);
                }
            }
            finally
            {
                foreach (var saved in savedControls)
                    Write(IO_BANK0_GPIO0_CTRL + (uint)saved.Key * 8, saved.Value);
            }
        }

        /// <summary>
        /// Drives the pin's input high or low (INOVER, bits 17:16 of GPIOx_CTRL: 2 = low, 3 = high),
        /// keeping the register's first value to put back.
        /// </summary>
        void ForceInput(PioSignalOverrideSet.PinLevel level, Dictionary<int, uint> savedControls)
        {
            if (level.Pin < 0 || level.Pin >= GPIOCount)
                return;
            uint address = IO_BANK0_GPIO0_CTRL + (uint)level.Pin * 8;
            uint value = Read(address);
            if (!savedControls.ContainsKey(level.Pin))
                savedControls[level.Pin] = value;
            Write(address, (value & ~(3u << 16)) | ((level.High ? 3u : 2u) << 16));
        }

        /// <summary>
        /// Runs the instruction at the state machine's program counter and moves it on; returns true
        /// if the instruction stalled.
        /// </summary>
        bool StepStateMachine(int sm)
        {
            int smOffset = sm * SMStride;
            uint execCtrl = ReadRegister(SM0_EXECCTRL + smOffset);
            uint pinCtrl = ReadRegister(SM0_PINCTRL + smOffset);
            uint pc = ReadRegister(SM0_ADDR + smOffset) & 0x1F;
            uint instruction = ReadRegister(SM0_INSTR + smOffset) & 0xFFFF;

            // Bits 12:8 hold the side-set value (SIDESET_COUNT bits at the top, its enable bit
            // included) and the delay below it. The delay is left out: a step is one instruction.
            int sideSetBits = (int)(pinCtrl >> 29) & 7;
            uint delayMask = ((1u << (5 - sideSetBits)) - 1) << 8;
            WriteRegister(SM0_INSTR + smOffset, instruction & ~delayMask);

            if ((ReadRegister(SM0_EXECCTRL + smOffset) & EXECCTRL_EXEC_STALLED) != 0)
                return true;

            uint newPC = ReadRegister(SM0_ADDR + smOffset) & 0x1F;
            bool isJump = (instruction >> 13) == 0;
            if (newPC != pc || (isJump && (instruction & 0x1F) == pc))
                return false;

            // Not moved by the instruction: go on to the next one, wrapping at WRAP_TOP (bits 16:12)
            // to WRAP_BOTTOM (bits 11:7). The JMP keeps a mandatory side-set value as it was.
            uint wrapTop = (execCtrl >> 12) & 0x1F, wrapBottom = (execCtrl >> 7) & 0x1F;
            uint next = pc == wrapTop ? wrapBottom : (pc + 1) & 0x1F;
            uint sideSet = (execCtrl & EXECCTRL_SIDE_EN) != 0 ? 0 : instruction & 0x1F00 & ~delayMask;
            WriteRegister(SM0_INSTR + smOffset, sideSet | next);
            return false;
        }

        IndividualCycleData RecordCycle(uint stateMachineMask, bool[] stalled, PioStepOutcome outcome)
        {
            var raw = new uint[(int)ObservablePIORegister.RegisterCount];
            raw[(int)ObservablePIORegister.PINDIR] = ReadRegister(DBG_PADOE);
            raw[(int)ObservablePIORegister.PINS_OUT] = ReadRegister(DBG_PADOUT);
            raw[(int)ObservablePIORegister.PINS_IN] = Read(SIO_GPIO_IN);
            // The 8 IRQ flags in bits 31:24, the block's raw interrupt status (INTR) below them.
            raw[(int)ObservablePIORegister.Interrupts] = (ReadRegister(IRQ) & 0xFF) << 24 | (ReadRegister(INTR) & 0xFFF);
            raw[(int)ObservablePIORegister.FLEVEL] = ReadRegister(FLEVEL);
            raw[(int)ObservablePIORegister.FSTAT] = ReadRegister(FSTAT);

            var forSM = new IndividualCycleData.StateMachineState[_StateMachineCount];
            for (int sm = 0; sm < _StateMachineCount; sm++)
            {
                forSM[sm].Active = (stateMachineMask & (1u << sm)) != 0;
                forSM[sm].PC = ReadRegister(SM0_ADDR + sm * SMStride) & 0x1F;
                forSM[sm].Instruction = ReadRegister(SM0_INSTR + sm * SMStride) & 0xFFFF;
                forSM[sm].Stalled = stalled[sm];
            }
            return new IndividualCycleData(raw, forSM, outcome);
        }
    }
}
