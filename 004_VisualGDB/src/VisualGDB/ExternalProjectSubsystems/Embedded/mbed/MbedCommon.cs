/*
 * Declares an mbed test-case record that pairs an ID with its state, plus the possible states and
 * flag types.
 */
using VisualGDBExtensibility;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed {
    public struct MbedTestCaseRecord {
        public string TestCaseID;
        public MbedTestCaseState State;
    }

    public enum MbedTestCaseState {
        Enabled,
        Disabled,
        Hidden,
    }

    public enum MbedFlagsType {
        First,

        common = First,
        asm,
        c,
        cxx,
        ld,

        /// <summary>
        /// Last aliases ld (4), and First is common (0), so First through Last spans all five
        /// types.
        /// </summary>
        Last = ld,
    }
}
