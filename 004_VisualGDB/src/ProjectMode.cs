/// <summary>
/// What the Android new-project wizard makes (chosen on its ModePage; ProjectSourcePage shows the
/// panel of the same kind).
/// </summary>
internal enum ProjectMode
{
    NewProject,
    NewLibrary,
    FromSample,
    JNIOnly,
    WindowsPort,
    TestProject,
    Executable,
    TestExecutable,
}
