using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	/// <summary>
	/// A project of the open solution as its smart terminal sees it (ProjectContextTracker's
	/// project contexts): where the terminal starts, the terminal context that the project's
	/// settings give, and the events through which other components fill that context in.
	/// </summary>
	public interface ISmartTerminalProject
	{
		string Name { get; }

		/// <summary>
		/// The project's directory, as the terminal opens it.
		/// </summary>
		DocumentPath BaseDirectory { get; }

		/// <summary>
		/// The context built from the project's settings (kept until the settings change); null
		/// while the project has no settings.
		/// </summary>
		ProjectLevelSmartTerminalContext LastKnownContext { get; }

		event SenderEventHandler<ISmartTerminalProject, SmartTerminalProjectEvent> TerminalProjectEvent;

		/// <summary>
		/// Raises SmartTerminalProjectEvent.FillContext, so that subscribers add to LastKnownContext.
		/// </summary>
		void FillTerminalContext();

		/// <summary>
		/// Stores the terminal context's preferences in the project's settings.
		/// </summary>
		void SaveSettings(TerminalProjectSaveFlags saveFlags);

		/// <summary>
		/// Opens the project's properties on the smart terminal page.
		/// </summary>
		void OpenEnvironmentSetEditor();

		void MarkDirty();
	}
}
