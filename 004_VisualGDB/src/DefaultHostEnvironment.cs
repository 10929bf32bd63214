/// <summary>
/// The environment of a host that runs outside the IDE.
/// </summary>
public class DefaultHostEnvironment : IHostEnvironment
{
}
