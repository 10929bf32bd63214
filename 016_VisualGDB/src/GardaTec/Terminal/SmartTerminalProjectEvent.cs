namespace GardaTec.Terminal
{
	/// <summary>
	/// What an ISmartTerminalProject tells the subscribers of its TerminalProjectEvent.
	/// </summary>
	public abstract class SmartTerminalProjectEvent
	{
		/// <summary>
		/// The project's settings were loaded again: its LastKnownContext is a new one.
		/// </summary>
		public class ProjectReloaded : SmartTerminalProjectEvent
		{
		}

		/// <summary>
		/// Raised before the context is used or saved, so that subscribers add their directories,
		/// environments and commands to it.
		/// </summary>
		public class FillContext : SmartTerminalProjectEvent
		{
			public readonly ProjectLevelSmartTerminalContext Context;

			public FillContext(ProjectLevelSmartTerminalContext context)
			{
				Context = context;
			}
		}
	}
}
