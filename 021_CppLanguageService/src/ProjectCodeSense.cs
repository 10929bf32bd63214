/*
 * Binds one project to a CodeSenseEngine created by the inner service and exposes it through
 * ICodeSenseSettingsStore; most members forward directly to that engine. SetProjectList also walks
 * the documents already open and either points matching ones at this language service or asks
 * their source to switch to the Clang backend. Dispose releases the engine and then passes
 * ProjectPath with null to ServiceWrapper.g1.
 */
using System;
using System.Collections.Generic;
using CppLanguageService;
using CppProjectEngine.Interfaces;

class ProjectCodeSense : ICodeSenseSettingsStore, IDisposable
{
    private readonly CppLanguageServiceObject _Service;
    public readonly IClangCodeSenseCompatibleProject AdvancedProject;
    public readonly CodeSenseEngine Engine;
    private readonly bool _IsVCPPBased;
    public CppLanguageServiceObject Owner => _Service;
    string _DisplayName => Engine.g();

        
    public IRemoteFSServerStatisticsObject Statistics => Engine.k1;


    public bool HasProject(string s)
        => Engine.b7(s);

    public ProjectCodeSense(CppLanguageServiceObject service, ProjectDescriptor originalBackend, LocalSourceFiles directory, CppProjectEngine.Interfaces.CodeSenseProfile profile)
    {
        // Null when the backend's frontend is not an ICppProjectFrontend.
        AdvancedProject = (originalBackend.a_2() as CppProjectEngine.Interfaces.ICppProjectFrontend)?.AdvancedProject;
        _IsVCPPBased = profile.IsVCPPBased;
        this._Service = service;
        this.Engine = service.InnerService.l1(originalBackend, directory, profile);
    }


    public void ReplaceFlagChunk(CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense oldChunk, CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense newChunk)
        => Engine.v1(oldChunk, newChunk);

    public void Refresh()
        => Engine.o2();

    public void SetProjectFlags(List<KeyValuePair<string, CppProjectEngine.Interfaces.CompilerFlagsForCodeSense>> flags)
        => Engine.r5(flags);

    public void SetFlagEnabled(string filePath, bool instrumentOpen)
        => Engine.q(filePath, instrumentOpen);

    public void RemoveProject(string filePath)
        => Engine.v4(filePath);

    /// <summary>
    /// After updating the engine's list, each open document whose path passes m1 is re-hooked.
    /// Either marker type gets this service as ServiceProvider when the document is a
    /// DocumentServiceSlot. Otherwise an extension source whose backend owner is a different engine
    /// is asked to recreate itself as Clang.
    /// </summary>
    public void SetProjectList(List<string> paths)
    {
        try
        {
            Engine.s4(paths);

            foreach (var doc in _Service.ServiceWrapper.w.b())
            {
                if (Engine.m1(doc.q().FullPath))
                {
                    if (doc.h() is EmptyServiceMarker)
                    {
                        Engine.k4.a_2($"Replacing VC++ language service for {doc.q()}", LogLevel.Info);
                        if (doc is DocumentServiceSlot slot)
                            slot.ServiceProvider = _Service;
                    }
                    else if (doc.h() is DefaultServiceMarker)
                    {
                        Engine.k4.a_2($"Replacing VisualGDB language service for {doc.q()}", LogLevel.Info);
                        if (doc is DocumentServiceSlot slot)
                            slot.ServiceProvider = _Service;
                    }
                    else if (doc.d() is IFileExtensionSource extensionSource)
                    {
                        if ((extensionSource.b_2() as BackendOwner)?.o4 != Engine)
                        {
                            Engine.k4.a_2($"Recreating source backend for {doc.q()}", LogLevel.Info);
                            extensionSource.i_2(BackendKind.Clang);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so documents after the failing one in the
            // loop stay unhooked.
            Engine.k4.c_2(ex, "while trying to hook previously open files belonging to " + _DisplayName, LogSeverity.Error);
        }
    }

    public ConfigurationEntry[] Entries => Engine.s1();

    public void Dispose()
    {
        Engine.Dispose();
        // Runs after the engine is disposed, keyed by the same display name that ProjectPath
        // returns.
        _Service.ServiceWrapper.g1(ProjectPath, null);
    }

    public void SetProjectEnabled(string path, bool b)
        => Engine.e4(path, b);

    public string ProjectPath => _DisplayName;

    /// <summary>
    /// Reflects the profile's IsVCPPBased captured at construction; it is not re-read afterwards.
    /// </summary>
    public bool IsEnabled => _IsVCPPBased;

    public string[] SourceFiles => Engine.k5();

    public List<string> GetProjectList() => Engine.e7();

    public bool ApplySettings(PerProjectCodeSenseSettings settings) => Engine.a7(settings);
}
