/*
 * Turns a snapshot of AArch64 register values, keyed by lower-case register name, into an
 * exception report made of a one-line summary and a list of labelled entries. BuildExceptionReport
 * reads the current exception level, the DAIF mask and the stack selection from cpsr. It then uses
 * that level to pick the banked esr_elN, vbar_elN, spsr_elN and elr_elN registers. DecodeSyndrome
 * names the syndrome class, and GetVectorName finds where pc lies within the vector table. The
 * summary grows as each optional register is found, and a missing register only drops its own
 * entries.
 */
using System.Collections.Generic;
using System.Linq;

internal static class ExceptionStateDecoder
{
    /// <summary>
    /// One name per 0x80-byte slot of the AArch64 vector table, in table order. The four groups are
    /// current EL with SP_EL0, current EL with SP_ELx, lower EL in AArch64 and lower EL in AArch32,
    /// and each group runs synchronous, IRQ, FIQ, SError. GetVectorName indexes this array by
    /// offset / 0x80, so the order must not change.
    /// </summary>
    static readonly string[] VectorNames =
    {
        "Synchronous Exception (SP_EL0)",
        "IRQ (SP_EL0)",
        "FIQ (SP_EL0)",
        "SError (SP_EL0)",
        "Synchronous Exception (SP_ELx)",
        "IRQ (SP_ELx)",
        "FIQ (SP_ELx)",
        "SError (SP_ELx)",
        "Synchronous Exception (lower EL)",
        "IRQ (lower EL, AArch64)",
        "FIQ (lower EL, AArch64)",
        "SError (lower EL, AArch64)",
        "Synchronous (lower EL, AArch32)",
        "IRQ (lower EL, AArch32)",
        "FIQ (lower EL, AArch32)",
        "SError (lower EL, AArch32)",
    };

    /// <summary>
    /// Returns null when cpsr or x0 is missing, so the caller gets no report at all. Every other
    /// register is optional: a missing esr, vbar, spsr or elr only leaves out its own entries.
    /// </summary>
    internal static IExceptionReport BuildExceptionReport(Dictionary<string, ulong> registers)
    {
        ulong cpsr;
        if (!registers.TryGetValue("cpsr", out cpsr) || !registers.ContainsKey("x0"))
            return null;

        var entries = new List<ReportEntry>();
        int currentEL = (int)((cpsr >> 2) & 3);
        entries.Add(new ReportEntry("CurrentEL", string.Format("EL{0}", currentEL)));

        var maskedExceptions = new List<string>();
        if ((cpsr & 0x200) != 0)
            maskedExceptions.Add("D");
        if ((cpsr & 0x100) != 0)
            maskedExceptions.Add("A");
        if ((cpsr & 0x80) != 0)
            maskedExceptions.Add("I");
        if ((cpsr & 0x40) != 0)
            maskedExceptions.Add("F");

        entries.Add(new ReportEntry("Masked Exceptions", maskedExceptions.Count > 0 ? string.Join(" ", maskedExceptions) : "none"));

        // Bit 0 (SPSel) chooses between SP_EL0 and the stack of the current level, shown as SP0 or
        // as SP followed by the level number.
        bool usesELxStack = (cpsr & 1) != 0;
        entries.Add(new ReportEntry("Current SP", usesELxStack ? string.Format("SP{0}", currentEL) : "SP0"));

        string summary;
        if (maskedExceptions.Count == 4)
            summary = string.Format("EL{0}, DAIF masked", currentEL);
        else if (maskedExceptions.Count == 0)
            summary = string.Format("EL{0}", currentEL);
        else
            summary = string.Format("EL{0}, {1} masked", currentEL, string.Join(" ", maskedExceptions));

        // EL0 has no esr_el0 or vbar_el0, so syndrome and vector decoding run only from EL1
        // upward. The spsr lookup below still runs at every level.
        if (currentEL > 0)
        {
            string esrName = string.Format("esr_el{0}", currentEL);
            ulong esr;
            if (registers.TryGetValue(esrName, out esr))
            {
                entries.Add(new ReportEntry(esrName.ToUpper() + " Exception", DecodeSyndrome(esr).ToString()));
                // The ISS is bits 0-24, masked by 0x1FFFFFF. Bit 25 (IL) lies in neither this
                // field nor the exception class.
                entries.Add(new ReportEntry(esrName.ToUpper() + ".ISS", string.Format("0x{0:X}", esr & 0x1FFFFFF)));
            }

            string vbarName = string.Format("vbar_el{0}", currentEL);
            ulong vbar, pc;
            if (registers.TryGetValue(vbarName, out vbar) && registers.TryGetValue("pc", out pc))
            {
                // The subtraction is unsigned. If pc is below vbar the result wraps to a huge
                // value, which GetVectorName rejects, so no entry or summary suffix is added.
                // Example: pc = vbar + 0x280 falls in slot 5, "IRQ (SP_ELx)".
                ulong offset = pc - vbar;
                string vectorName = GetVectorName(offset);
                if (vectorName != null)
                {
                    entries.Add(new ReportEntry("PC relative to VBAR", string.Format("{0} (+0x{1:X})", vectorName, offset)));
                    summary = summary + ", " + vectorName;
                }
            }
        }

        // spsr_elN holds the state saved on entry to level N. It uses the same EL, SPSel and DAIF
        // bit positions as cpsr, so the same decoding is repeated here.
        string spsrName = string.Format("spsr_el{0}", currentEL);
        ulong spsr;
        if (registers.TryGetValue(spsrName, out spsr))
        {
            int previousEL = (int)((spsr >> 2) & 3);
            // Unlike Current SP, this text only adds "/SP0" when SPSel is clear, e.g. spsr = 0x3C4
            // reads "EL1/SP0" and 0x3C5 reads "EL1".
            string previousELText = (spsr & 1) != 0 ? string.Format("EL{0}", previousEL) : string.Format("EL{0}/SP0", previousEL);
            entries.Add(new ReportEntry("Pre-exception EL", previousELText));

            string elrName = string.Format("elr_el{0}", currentEL);
            ulong elr;
            if (registers.TryGetValue(elrName, out elr))
                entries.Add(new ReportEntry("Pre-exception PC", string.Format("0x{0:X}", elr)));

            var previousMask = new List<string>();
            if ((spsr & 0x200) != 0)
                previousMask.Add("D");
            if ((spsr & 0x100) != 0)
                previousMask.Add("A");
            if ((spsr & 0x80) != 0)
                previousMask.Add("I");
            if ((spsr & 0x40) != 0)
                previousMask.Add("F");

            entries.Add(new ReportEntry("Pre-exception DAIF", previousMask.Count > 0 ? string.Join(" ", previousMask) : "none"));

            var flags = new List<string>();
            // SS (software step) is bit 21 and IL (illegal execution state) is bit 20. The flags
            // entry appears only when at least one of them is set.
            if ((spsr & 0x200000) != 0)
                flags.Add("SS");
            if ((spsr & 0x100000) != 0)
                flags.Add("IL");

            if (flags.Count > 0)
                entries.Add(new ReportEntry("Pre-exception flags", string.Join(" ", flags)));
        }

        // The summary holds the EL and the mask, plus the vector name when pc fell inside the
        // table.
        return new ExceptionReport(summary, entries.Cast<IDisplayInfo>().ToArray());
    }

    private static ExceptionSyndrome DecodeSyndrome(ulong esr)
    {
        // The exception class is bits 26-31 of ESR. Example: esr = 0x96000045 gives EC 0x25, shown
        // as "Data Abort without change in Exception level (0x25)", with ISS 0x45.
        int exceptionClass = (int)((esr >> 26) & 0x3F);
        string description;
        switch (exceptionClass)
        {
            case 0x00: description = "Unknown reason"; break;
            case 0x01: description = "WFI or WFE instruction execution"; break;
            case 0x03: description = "MCR or MRC access to CP15 (not EC 0x00)"; break;
            case 0x04: description = "MCRR or MRRC access to CP15 (not EC 0x00)"; break;
            case 0x05: description = "MCR or MRC access to CP14"; break;
            case 0x06: description = "LDC or STC access to CP14"; break;
            case 0x07: description = "Access to SIMD or floating-point registers"; break;
            case 0x08: description = "MCR or MRC access to CP10 (ID Group traps)"; break;
            case 0x0C: description = "MRRC access to CP14"; break;
            case 0x0E: description = "Illegal Execution State"; break;
            case 0x11: description = "SVC instruction execution (AArch32)"; break;
            case 0x12: description = "HVC instruction execution (AArch32)"; break;
            case 0x13: description = "SMC instruction execution (AArch32)"; break;
            case 0x15: description = "SVC instruction execution"; break;
            case 0x16: description = "HVC instruction execution"; break;
            case 0x17: description = "SMC instruction execution"; break;
            case 0x18: description = "MSR, MRS, or System instruction execution"; break;
            case 0x20: description = "Instruction Abort from a lower Exception level"; break;
            case 0x21: description = "Instruction Abort without change in Exception level"; break;
            case 0x22: description = "Misaligned PC exception"; break;
            case 0x24: description = "Data Abort from a lower Exception level"; break;
            case 0x25: description = "Data Abort without change in Exception level"; break;
            case 0x26: description = "Stack Pointer Alignment exception"; break;
            case 0x28: description = "Floating-point exception (AArch32)"; break;
            case 0x2C: description = "Floating-point exception"; break;
            case 0x2F: description = "SError interrupt"; break;
            case 0x30: description = "Breakpoint exception from a lower Exception level"; break;
            case 0x31: description = "Breakpoint exception without change in Exception level"; break;
            case 0x32: description = "Software Step exception from a lower Exception level"; break;
            case 0x33: description = "Software Step exception without change in Exception level"; break;
            case 0x34: description = "Watchpoint exception from a lower Exception level"; break;
            case 0x35: description = "Watchpoint exception without change in Exception level"; break;
            case 0x38: description = "BKPT instruction execution"; break;
            case 0x3A: description = "Vector catch exception from AArch32 state"; break;
            case 0x3C: description = "BRK instruction execution"; break;
            // Any class not listed lands here and keeps its number as two hex digits, e.g. 0x3F
            // becomes "Reserved (0x3F)".
            default: description = string.Format("Reserved (0x{0:X2})", exceptionClass); break;
        }

        return new ExceptionSyndrome(exceptionClass, description);
    }

    private static string GetVectorName(ulong offset)
    {
        // The table spans 16 slots of 0x80 bytes, 0x800 bytes in all, so any offset at or past
        // 0x800 returns null. Integer division maps every offset inside a slot to that slot's
        // name, e.g. 0x404 / 0x80 = 8, "Synchronous Exception (lower EL)".
        if (offset >= 0x800)
            return null;
        return VectorNames[(int)(offset / 0x80)];
    }

    /// <summary>
    /// Pairs the numeric class with its text. ToString renders both, with the class as two hex
    /// digits.
    /// </summary>
    private struct ExceptionSyndrome
    {
        public readonly int ExceptionClass;
        public readonly string ClassDescription;

        public ExceptionSyndrome(int exceptionClass, string classDescription)
        {
            ExceptionClass = exceptionClass;
            ClassDescription = classDescription;
        }

        public override string ToString()
        {
            return string.Format("{0} (0x{1:X2})", ClassDescription, ExceptionClass);
        }
    }
}
