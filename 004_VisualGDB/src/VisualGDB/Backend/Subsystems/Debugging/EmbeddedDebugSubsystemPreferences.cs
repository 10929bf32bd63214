namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The user's preferences of the embedded debug subsystem that are kept between sessions; the
	/// PIO debugger of the RP2040 keeps its view settings and signal overrides here.
	/// </summary>
	public class EmbeddedDebugSubsystemPreferences : VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase
	{
		/// <summary>
		/// The user's own choice of debug settings over the project's; only the debug method is
		/// taken from it (EmbeddedDebugSubsystem).
		/// </summary>
		public class SettingsOverride
		{
			/// <summary>
			/// The debug method to use in place of the project's; null keeps the project's.
			/// </summary>
			public BSPEngine.DebugMethodReference? DebugMethod;
		}

		/// <summary>
		/// Null when the user overrides nothing.
		/// </summary>
		public SettingsOverride OverriddenSettings;

		/// <summary>
		/// The preferences of the PIO debugger, saved when a session ends.
		/// </summary>
		public class PIOPreferences
		{
			/// <summary>
			/// One entry per PIO block: [0] for PIO0, [1] for PIO1.
			/// </summary>
			public SinglePIOPreferences[] Globals;

			/// <summary>
			/// The input signal overrides that the user set (PioSignalOverrideSet).
			/// </summary>
			public PIOSignalOverride[] SignalOverrides;
		}

		/// <summary>
		/// Null before a PIO debugger has saved its settings.
		/// </summary>
		public PIOPreferences PIO;

		public class SinglePIOPreferences
		{
			public bool ShowFavoritesOnly;
			/// <summary>
			/// What happens to the state machines while the target runs.
			/// </summary>
			public StateMachineHandling StateMachineHandling;
		}

		/// <summary>
		/// A value forced onto a PIO input signal while the PIO is stepped.
		/// </summary>
		public class PIOSignalOverride
		{
			/// <summary>
			/// The recorded cycle from which the override applies.
			/// </summary>
			public int FirstCycle;

			/// <summary>
			/// The GPIO whose input is driven.
			/// </summary>
			public int Pin;

			/// <summary>
			/// The levels, '0' or '1', one per cycle from FirstCycle on; the last one holds after them.
			/// </summary>
			public string Values;
		}
	}
}
