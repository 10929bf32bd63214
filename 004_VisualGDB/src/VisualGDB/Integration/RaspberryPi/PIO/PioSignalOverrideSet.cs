using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// The input signal overrides of a debug session's PIO debuggers (both blocks share one set) and
    /// their saved preferences: an override drives a GPIO input to the levels it lists, one per
    /// recorded cycle from its FirstCycle on, the last level holding after the list ends.
    /// </summary>
    public class PioSignalOverrideSet
    {
        readonly EmbeddedDebugSubsystemPreferences.PIOPreferences _Saved;
        EmbeddedDebugSubsystemPreferences.PIOSignalOverride[] _Overrides;

        /// <summary>
        /// saved: the preferences kept from the last session, or null.
        /// </summary>
        public PioSignalOverrideSet(EmbeddedDebugSubsystemPreferences.PIOPreferences saved)
        {
            _Saved = saved;
            _Overrides = saved?.SignalOverrides;
        }

        /// <summary>
        /// Raised while the preferences are being saved (Save), so that each PIO debugger puts its settings in.
        /// </summary>
        public event Action<EmbeddedDebugSubsystemPreferences.PIOPreferences> PreferencesSaving;

        /// <summary>
        /// Raised when the overrides change.
        /// </summary>
        public event EventHandler PreferencesUpdated;

        public EmbeddedDebugSubsystemPreferences.PIOSignalOverride[] Overrides
        {
            get => _Overrides;
            set
            {
                _Overrides = value;
                PreferencesUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The saved settings of the block at baseAddress: slot 0 for PIO0, 1 for the other.
        /// </summary>
        public EmbeddedDebugSubsystemPreferences.SinglePIOPreferences GetPioPreferences(uint baseAddress)
        {
            var globals = _Saved?.Globals;
            int slot = baseAddress == PioDebugger.Pio0Base ? 0 : 1;
            return globals != null && slot < globals.Length ? globals[slot] : null;
        }

        public EmbeddedDebugSubsystemPreferences.PIOPreferences Save()
        {
            var prefs = new EmbeddedDebugSubsystemPreferences.PIOPreferences { Globals = _Saved?.Globals, SignalOverrides = _Overrides };
            PreferencesSaving?.Invoke(prefs);
            return prefs;
        }

        public int GetOverrideCount() => _Overrides?.Count(o => o != null) ?? 0;

        /// <summary>
        /// The level the override drives in the given cycle of the history; null before its first cycle
        /// or when it lists no levels.
        /// </summary>
        static bool? GetLevel(EmbeddedDebugSubsystemPreferences.PIOSignalOverride o, int cycle)
        {
            if (string.IsNullOrEmpty(o.Values) || cycle < o.FirstCycle)
                return null;
            int index = Math.Min(cycle - o.FirstCycle, o.Values.Length - 1);
            return o.Values[index] == '1';
        }

        /// <summary>
        /// For each override, its signal and its levels in the count cycles that follow firstCycle
        /// ('-' where it drives nothing yet).
        /// </summary>
        public ComputedSignalOverride[] GetComputedSignalOverrides(int firstCycle, int count)
        {
            var result = new List<ComputedSignalOverride>();
            foreach (var o in _Overrides ?? new EmbeddedDebugSubsystemPreferences.PIOSignalOverride[0])
            {
                if (o == null)
                    continue;
                var text = new StringBuilder();
                for (int i = 1; i <= count; i++)
                {
                    var level = GetLevel(o, firstCycle + i);
                    text.Append(level == null ? '-' : level.Value ? '1' : '0');
                }
                result.Add(new ComputedSignalOverride("GPIO" + o.Pin, text.ToString()));
            }
            return result.ToArray();
        }

        /// <summary>
        /// The levels to force in each of the count cycles that follow firstCycle (the cycle
        /// firstCycle + 1 + i is element i), as the step runs them.
        /// </summary>
        public PinLevel[][] CreateRunningCopy(int firstCycle, int count)
        {
            var result = new PinLevel[Math.Max(0, count)][];
            for (int i = 0; i < result.Length; i++)
            {
                var levels = new List<PinLevel>();
                foreach (var o in _Overrides ?? new EmbeddedDebugSubsystemPreferences.PIOSignalOverride[0])
                {
                    var level = o == null ? null : GetLevel(o, firstCycle + 1 + i);
                    if (level != null)
                        levels.Add(new PinLevel(o.Pin, level.Value));
                }
                result[i] = levels.ToArray();
            }
            return result;
        }

        public struct PinLevel
        {
            public readonly int Pin;
            public readonly bool High;

            public PinLevel(int pin, bool high)
            {
                Pin = pin;
                High = high;
            }
        }
    }
}
