/*
 * Adapts a per-project code-sense backend to the compiler-flag interface used by the language
 * service. The constructor builds the backend from the service's inner service, the project
 * reference, the source file set and the profile, and most members forward straight to that
 * backend. Hooking open files walks the service's document list and, for each document of this
 * project, either points it at this wrapper's service or forces its editor document to rebuild.
 * Dispose releases the backend and then clears the service wrapper's backend entry for this
 * project's path.
 */
using CppLanguageService;
using CppProjectEngine.Interfaces;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using static Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;
using System;
using System.Collections.Generic;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using PerProjectCodeSenseSettings = GalleRio.CppEngine.PerProjectCodeSenseSettings;

internal class CodeSenseProjectWrapper : ICompilerFlagsCodeSense, IDisposable
{
    private readonly CppLanguageServiceObject _Service;
    public readonly IClangCodeSenseCompatibleProject advancedProject;
    public readonly ProjectCodeSense backend;

    public ProjectCodeSense Project => backend;
    private readonly bool _IsVcppBased;

    public CppLanguageServiceObject Service => _Service;

    private string BackendProjectPath => backend.ProjectPath;

    public IRemoteFSServerStatisticsObject RemoteStatistics => backend.statistics;

    public bool ContainsFile(string path)
    {
        return backend.IsFileInProject(path);
    }

    public CodeSenseProjectWrapper(CppLanguageServiceObject service, IProjectRef project, SourceFileSet context, CodeSenseProfile profile)
    {
        // advancedProject stays null when the project object is not an ICppProjectFrontend or when
        // it has no advanced project.
        advancedProject = (project.Project as ICppProjectFrontend)?.AdvancedProject;
        // The VC++ flag is read from the profile once here, so IsVcppBased keeps the value the
        // profile had at construction.
        _IsVcppBased = profile.IsVCPPBased;
        _Service = service;
        backend = new ProjectCodeSense(service.InnerService, project, context, profile);
    }

    public void ApplyCompilerFlags(CompilerFlagChunkForCodeSense first, CompilerFlagChunkForCodeSense second)
    {
        backend.SetCompilerFlags(first, second);
    }

    public void RefreshProject()
    {
        backend.RefreshAfterFlagChange();
    }

    public void UpdateDefines(List<KeyValuePair<string, CompilerFlagsForCodeSense>> defines)
    {
        backend.UpdateCompilerArguments(defines);
    }

    public void SetPrecompiledHeader(string path, bool enabled)
    {
        backend.SetPrecompiledHeader(path, enabled);
    }

    public void ClearFileState(string path)
    {
        backend.RemoveFile(path);
    }

    public void HookOpenFiles(List<string> files)
    {
        // An exception anywhere in the loop is logged with the project path and swallowed, so it
        // stops the remaining documents from being processed but never reaches the caller.
        try
        {
            // The given files are registered as suppressed before any document is examined;
            // GetIncludedFiles later returns the backend's suppressed list.
            backend.AddSuppressedFiles(files);
            foreach (DocumentBase document in _Service.ServiceWrapper.DocumentManager.Documents)
            {
                // Documents whose full path is not a file of this project are left untouched.
                if (!backend.IsFileInProject(document.Path.FullPath))
                    continue;

                // Both marker branches set the document's extensions to this wrapper's service
                // when the document can take them; they differ only in the logged message.
                if (document.LanguageService is ToolWindowMarker)
                {
                    backend.logger.Log(string.Format("Replacing VC++ language service for {0}", document.Path), Constants.Info);
                    if (document is IDebugSessionSink sink)
                        sink.Extensions = _Service;
                }
                else if (document.LanguageService is EditorFactoryMarker)
                {
                    backend.logger.Log(string.Format("Replacing VisualGDB language service for {0}", document.Path), Constants.Info);
                    if (document is IDebugSessionSink sink)
                        sink.Extensions = _Service;
                }
                else
                {
                    // Any other document with an annotation is rebuilt with a full update when its
                    // source, looked up by full path, belongs to another backend or is not found
                    // at all.
                    IDocumentHandle2 editorDocument = document.Annotation;
                    if (editorDocument != null && _Service.InnerService.GetSource(document.Path.FullPath)?.CodeSense != backend)
                    {
                        backend.logger.Log(string.Format("Recreating source backend for {0}", document.Path), Constants.Info);
                        editorDocument.Update(UpdateKinds.Full);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            backend.logger.LogException(ex, "while trying to hook previously open files belonging to " + BackendProjectPath);
        }
    }

    public SourceTree[] ProjectItems => backend.ActiveFilesSnapshot;

    public void Dispose()
    {
        // The backend is released first, and then the service wrapper's entry for this project's
        // path is set to null.
        backend.Dispose();
        _Service.ServiceWrapper.SetProjectBackend(ProjectPath, null);
    }

    public void SetFileFlag(string path, bool value)
    {
        backend.AttachFile(path, value);
    }

    public string ProjectPath => BackendProjectPath;

    public bool IsVcppBased => _IsVcppBased;

    public string[] SourceFiles => backend.GetSourceFilePaths();

    /// <summary>
    /// Returns the backend's suppressed file list, the same list that HookOpenFiles adds to.
    /// </summary>
    public List<string> GetIncludedFiles()
    {
        return backend.GetSuppressedFiles();
    }

    public bool ApplySettings(PerProjectCodeSenseSettings settings)
    {
        // Returns the backend's result for applying the settings, unchanged.
        return backend.UpdateSettings(settings);
    }
}
