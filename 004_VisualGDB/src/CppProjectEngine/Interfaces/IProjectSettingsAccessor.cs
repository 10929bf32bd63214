/*
 * Disposable access to one project's settings. It maps directories to discovered-directory entries
 * and turns found directories into suggested changes that ApplyConfigurationChanges can then
 * apply. It also looks up fixes for missing symbols and provides PCH files for coding assistance.
 */
using System;
using System.Collections.Generic;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IProjectSettingsAccessor : IDisposable
	{
		IBuildSettingsAccesor BuildSettingsAccessor { get; }
		AutoDiscoveredDirectory MapDirectoryPath(string dir);
		SuggestedConfigurationChange[] TranslateFoundDirectoriesToConfigurationChanges(List<string> directories);
		void ApplyConfigurationChanges(IEnumerable<SuggestedConfigurationChange> changes);
		MissingSymbolFix[] LookupFixesForMissingSymbol(string symbolName);
		string ProvideCodingAssistanceOnlyPCHFile(string fn);
		void EnableLightWeightReferenceAnalysis();
	}
}
