/// <summary>
/// Internal contract exposing a project sysroot source.
/// </summary>
internal interface ISysrootProvider
{
    VisualGDB.Backend.Subsystems.Project.SysrootSource Sysroot { get; }
}
