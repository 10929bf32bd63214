/*
 * Registers the Vitis build subsystem under a fixed id. Any static properties convert to fresh
 * default XilinxVitisBuildSubsystemSettings, and each project subsystem resolves to a new
 * XilinxSubsystemController bound to the project context.
 */
using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

class VitisBuildSubsystem : IPathResolver2, IConverterInfo
{
    public const string SubsystemId = "com.visualgdb.build.external.xilinx.vitis";
    public string Name => SubsystemId;

    public Type[] SupportedTypes => new[] { typeof(XilinxVitisBuildSubsystemSettings) };

    public Type ResultType => null;

    /// <summary>
    /// The input is ignored, so every call yields default settings.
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
