using System;

namespace GardaTec.Terminal
{
	/// <summary>
	/// How ISmartTerminalProject.SaveSettings stores the terminal context: SkipSavingFiles only marks
	/// a project with presets modified, leaving the writing of its files to the project.
	/// </summary>
	[Flags]
	public enum TerminalProjectSaveFlags
	{
		None = 0,
		SkipSavingFiles = 1,
	}
}
