namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The user's preferences of the embedded debug subsystem that are kept between sessions; the
	/// PIO debugger of the RP2040 keeps its view settings and signal overrides here.
	/// </summary>
	public class EmbeddedDebugSubsystemPreferences
	{
		/// <summary>
		/// The preferences of the PIO debugger, saved when a session ends.
		/// </summary>
		public class PIOPreferences
		{
			/// <summary>
			/// One entry per PIO block: [0] for PIO0, [1] for PIO1.
			/// </summary>
			public SinglePIOPreferences[] Globals;
		}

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
		}
	}
}
