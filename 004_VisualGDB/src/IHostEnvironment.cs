/// <summary>
/// What a host tells its actions about the program around them (the IDE or a window of the
/// command-line program).
/// </summary>
public interface IHostEnvironment
{
}
