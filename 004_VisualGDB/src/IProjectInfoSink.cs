/*
 * Receives IDE-level debugging project info with its context, combining DebugSettings and
 * IConverterInfo.
 */
using VisualGDB.Backend.Subsystems;

internal interface IProjectInfoSink : DebugSettings, IConverterInfo
{
    void ApplyProjectInfo(ProjectInfoContext context, IDELevelProjectInfoForDebugging projectInfo);
}
