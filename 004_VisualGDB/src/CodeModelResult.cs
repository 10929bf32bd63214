using System;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Core.CMakeClient;

/// <summary>
/// What one CMake reply (file API or server mode) gives: the code model, the CMake files the
/// project is made of, the cache, the toolchain found from the cache, and the context object
/// that the configure run was started with.
/// </summary>
public class CodeModelResult : EventArgs
{
    internal readonly ProjectModel2 Model;
    public readonly CMakeListsFile Files;
    public readonly CMakeFileAPIModel.Cache Cache;
    public readonly DetectedToolchainPrefix Toolchain;
    public readonly object Context;

    internal CodeModelResult(ProjectModel2 model, CMakeListsFile files, CMakeFileAPIModel.Cache cache, DetectedToolchainPrefix toolchain, object context)
    {
        Model = model;
        Files = files;
        Cache = cache;
        Toolchain = toolchain;
        Context = context;
    }
}
