using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// A startup sequence that a debug method's extension offers in place of one of its GDB
	/// startup commands (named "$$ID$$" there), such as programming the FLASH memory step by step.
	/// </summary>
	public interface ICustomStartupSequenceBuilder
	{
		string ID { get; }

		/// <summary>
		/// The title of the progress window, and the names of its two stages: building the
		/// sequence, then running it.
		/// </summary>
		string Title { get; }
		string FirstStepName { get; }
		string SecondStepName { get; }

		/// <summary>
		/// The steps for the program and settings; null when there is nothing to do. The builder's
		/// own log lines go to logger.
		/// </summary>
		CustomStartupSequence BuildSequence(string targetPath, Dictionary<string, string> systemVariables, Dictionary<string, string> parameters, LiveMemoryLineHandler logger);
	}
}
