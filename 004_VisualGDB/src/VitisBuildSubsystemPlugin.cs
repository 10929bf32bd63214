using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

class SystemNode : IIdentifiable
{
    public string SystemName;
    public ParsedVitisWorkspace.ParsedSystem ParsedSystem;
    public ParsedVitisWorkspace.ParsedApp[] Apps;
    /// <summary>
    /// The system name is embedded as is, so two nodes with the same name share one ID.
    /// </summary>
    public string UniqueID => $"system://{SystemName}";
}

class VitisBuildSubsystem : IPathResolver2, IConverterInfo
{
    public const string SubsystemId = "com.visualgdb.build.external.xilinx.vitis";
    public string Name => SubsystemId;

    public Type[] SupportedTypes => new[] { typeof(XilinxVitisBuildSubsystemSettings) };

    public Type ResultType => null;

    /// <summary>
    /// The input is ignored; a default settings object is always returned.
    /// </summary>
    public object Convert(object staticProperties)
    {
        return new XilinxVitisBuildSubsystemSettings();
    }

    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        return new XilinxSubsystemController(context, subsystem);
    }
}
