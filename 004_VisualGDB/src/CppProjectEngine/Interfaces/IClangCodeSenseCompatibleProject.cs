/*
 * Describes a disposable project that feeds code-sense. Initialize sets it up with CFLAGS filters
 * and an extension map. It supplies source files, a database directory and an initial profile, and
 * reports configuration and background setup changes through two events. CheckForChanges receives
 * whether high-level changes were found, and the project exposes remote file access, a language
 * extension and a top bar model.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IClangCodeSenseCompatibleProject : IDisposable
	{
		void Initialize(CppProjectEngine.Settings.CFLAGSFilters filters, Dictionary<string, bool> supportedExtensions);
		string GetCodeDatabaseDirectory(string solutionDir, string suggestedDirectoryName);
		SourceFileSet GetAllSourceFiles(bool includeDiscoveredHeaders);
		CodeSenseProfile BuildInitialCodeSenseProfile();
		event EventHandler<ConfigurationInvalidatedProjectArgs> CodingAssistanceConfigurationChanged;
		IntelliSenseSetupProgressObject CodingAssistanceSetupStatus { get; }
		event Action<IntelliSenseSetupProgressObject> BackgroundSetupStatusUpdated;
		void CheckForChanges(bool foundHighLevelChanges);
		IToolchainProvider2 RemoteFSAccessor { get; }
		object TryCollectIDELevelInfo();
		DomainSpecificLanguageExtension LanguageExtension { get; }
		ITopSourceBarModel TopSourceBarModel { get; }
	}
}
