/*
 * Declares a disposable accessor to one project's settings, as returned by
 * AccessCodeSenseSettings. It turns found directories into suggested changes, applies them, maps
 * directory paths and looks up fixes for missing symbols.
 */
using System;

namespace GalleRio.CppEngine
{
	public interface IProjectSettingsAccessor : IDisposable
	{
		IBuildSettingsAccesor BuildSettingsAccessor { get; }
		SuggestedConfigurationChange[] TranslateFoundDirectoriesToConfigurationChanges(System.Collections.Generic.List<string> directories);
		void ApplyConfigurationChanges(System.Collections.Generic.IEnumerable<SuggestedConfigurationChange> changes);
		AutoDiscoveredDirectory MapDirectoryPath(string dir);
		MissingSymbolFix[] LookupFixesForMissingSymbol(string symbolName);
	}
}
