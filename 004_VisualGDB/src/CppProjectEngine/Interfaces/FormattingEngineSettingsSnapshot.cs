/*
 * Captures formatting choices: the default formatting engine, plus flags for checking clang-format
 * files and synchronizing VS settings.
 */
using CppProjectEngine.Settings;

namespace CppProjectEngine.Interfaces
{
	public struct FormattingEngineSettingsSnapshot
	{
		public CppCodeFormattingEngine DefaultFormattingEngine;
		public bool CheckForClangFormatFiles;
		public bool SynchronizeVSSettings;
	}
}
