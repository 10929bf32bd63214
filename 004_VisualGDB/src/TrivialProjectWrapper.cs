/// <summary>
/// A project subsystem that wraps a project whose build system is not the IDE's own (the external
/// embedded project kinds: ESP-IDF, Arduino, mbed, Pico SDK): its configurations come from that
/// build system, so no Windows or Linux configuration can be added to it.
/// </summary>
internal interface TrivialProjectWrapper : ISubsystem
{
}
