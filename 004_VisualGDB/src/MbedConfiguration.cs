using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// The statements that the mbed property rule ("mbed", routed by MbedDescriptors) edits: the
/// project's changes to the flags of the mbed profile, kept in its build settings
/// (MbedBuildSubsystemSettings.BuildFlags). The settings are one statement, the project itself; a
/// change is saved and the code model read again.
/// </summary>
class MbedConfiguration : IStatementList<ExternalProject, ExternalProject.ProjectOptions>
{
    readonly MbedProjectSubsystem _Project;

    /// <summary>
    /// The statements of the list: the one project.
    /// </summary>
    public readonly ExternalProject[] cfgs;

    public MbedConfiguration(MbedProjectSubsystem project)
    {
        _Project = project;
        cfgs = new[] { new ExternalProject(project.ProjectFilePath, this, project) };
    }

    MbedBuildSubsystemSettings Settings => _Project.ProjectSettings.Build as MbedBuildSubsystemSettings ?? throw new Exception("Failed to locate mbed build settings object");

    public IEnumerable<ExternalProject> Statements => cfgs;

    public ExternalProject GetStatement(int index) => cfgs[index];

    /// <summary>
    /// The build settings are one statement, so none can be added.
    /// </summary>
    public ExternalProject InsertStatement2(InsertPosition position, ExternalProject anchor, ExternalProject.ProjectOptions args, out int index)
    {
        throw new NotSupportedException("The mbed build settings hold a single set of flags");
    }

    /// <summary>
    /// The flags are read from the settings each time, so there is nothing to bring in step.
    /// </summary>
    public void Synchronize()
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The flags of the kind that the project adds to the profile, as a list property.
    /// </summary>
    public VariableModel.IArrayHolder getAdditionalFlagsForConfiguration(MbedFlagsType type) => new FlagList(this, type);

    string[] GetFlags(MbedFlagsType type) => Settings.BuildFlags?.AddedFlags?.Get(type);

    void SetFlags(MbedFlagsType type, string[] flags)
    {
        var settings = Settings;
        var delta = settings.BuildFlags ?? (settings.BuildFlags = new MbedProfile.FlagsDelta());
        (delta.AddedFlags ?? (delta.AddedFlags = new MbedProfile.Flags())).Set(type, flags);
        _Project.RefreshView();
    }

    class FlagList : VariableModel.IArrayHolder
    {
        readonly MbedConfiguration _List;
        readonly MbedFlagsType _Type;

        public FlagList(MbedConfiguration list, MbedFlagsType type)
        {
            _List = list;
            _Type = type;
        }

        public string[] Items
        {
            get => _List.GetFlags(_Type).EnsureNotNull();
            set => _List.SetFlags(_Type, value);
        }

        public string[] Labels => null;
    }

    /// <summary>
    /// Gives the mbed property rules their statement list, made once and kept until Flush (before
    /// the settings are changed elsewhere, so that no list of the old settings is handed out). The
    /// profile flags rule reads the project-wide settings and names no file; the mbed_app.json
    /// rule names that file and gets its own list, read from the file on each access.
    /// </summary>
    public class Pool : IStatementFactory<ExternalProject, ExternalProject.ProjectOptions>
    {
        readonly MbedProjectSubsystem _Project;
        MbedConfiguration _Configuration;

        public Pool(MbedProjectSubsystem project)
        {
            _Project = project;
        }

        public IStatementList<ExternalProject, ExternalProject.ProjectOptions> CreateStatement(string text) => text == "mbed_app.json" ? new MbedAppJson(_Project) : _Configuration ?? (_Configuration = new MbedConfiguration(_Project));

        public void Flush()
        {
            _Configuration = null;
        }
    }
}
