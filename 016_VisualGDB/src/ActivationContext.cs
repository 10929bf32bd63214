/// <summary>
/// What a debug session was launched with, handed to the tool windows with the session so each
/// can decide whether the launch concerns it.
/// </summary>
internal abstract class ActivationContext
{
}
