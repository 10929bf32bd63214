/// <summary>
/// A kind of embedded project (the embedded project engine's own projects and ESP-IDF projects)
/// among the project subsystems. No caller asks it for more than IProjectSubsystem offers.
/// </summary>
internal interface ISubsystemProvider : IProjectSubsystem
{
}
