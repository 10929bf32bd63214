/*
 * Base for build subsystems that supply build output paths and build steps through the two
 * abstract methods and leave the rest as overridable defaults. By default it supports building,
 * adds no pages, steps or runner, registers "$(BuildDir)" as a build directory, and never takes
 * over debug target resolution.
 */
using System;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;

internal abstract class ProjectBase : BuildSubsystemBase, INodeProcessor, IDisposable
{
    private readonly string _frameworkName;

    private readonly ToolchainKey _toolchainKey;

    public abstract string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping sourceDirMapping, IDELevelProjectInfoForBuilding ideLevelInfoForBuilding);

    public abstract IBuildSubsystemSupport CreateBuildSteps(PathSegments segments);

    public virtual void Dispose()
    {
    }

    public virtual void Process(PropertyPageList pages)
    {
    }

    public virtual bool SupportsBuild
    {
        get
        {
            return true;
        }
    }

    public virtual string Label
    {
        get
        {
            return this._frameworkName;
        }
    }

    public virtual ToolchainKey ToolchainKey
    {
        get
        {
            return this._toolchainKey;
        }
    }

    public virtual BuildSettingsProvider CreateRunner(PathSegments segments, ITemplateProvider templateProvider, object context)
    {
        // Null by default, so subclasses must override this to provide a runner.
        return null;
    }

    public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping sourceDirMapping, IDELevelProjectInfoForBuilding ideLevelInfoForBuilding, ref string path, out bool handled)
    { 
        // Never handled here, so the path passed by reference is left unchanged for other
        // resolvers.
        handled = false;
    }

    public virtual void RegisterBuildDirectories(BuildDirectoryRegistry registry)
    {
        // Subclasses that override this must call the base to keep "$(BuildDir)" registered.
        registry.Add("$(BuildDir)", false);
    }

    public virtual void AddBuildSteps(BuildStepInfo info, PathSegments segments)
    {
    }

    protected ProjectBase()
    {
    }
}
