/*
 * Declares what a project must supply to the Clang code sense engine: initialization with flag
 * filters and supported file extensions, its source files, the initial code sense profile, and
 * events for configuration invalidation and background setup progress. A host object exposes one
 * such project.
 */
using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
  public interface IClangCodeSenseCompatibleProject : IDisposable
  {
    void Initialize(CFLAGSFilters filters, Dictionary<string, bool> supportedExtensions);
    string GetCodeDatabaseDirectory(string solutionDir, string suggestedDirectoryName);

    SourceFileCollection GetAllSourceFiles();
    CodeSenseProfile BuildInitialCodeSenseProfile();
    event EventHandler<ConfigurationInvalidatedProjectArgs> IntelliSenseConfigurationChanged;
    IntelliSenseSetupProgressObject IntelliSenseSetupStatus { get; }
    event Action<IntelliSenseSetupProgressObject> BackgroundSetupStatusUpdated;

    void CheckForChanges(bool foundHighLevelChanges);
    object RemoteFSAccessor { get; }

    object TryCollectIDELevelInfo();

    DomainSpecificLanguageExtension LanguageExtension { get; }

    ITopSourceBarModel TopSourceBarModel { get; }
  }

  public interface IClangCodeSenseCompatibleProjectHost
  {
    IClangCodeSenseCompatibleProject Project { get; }
  }
}
