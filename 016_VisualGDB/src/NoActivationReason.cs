/// <summary>
/// The activation-reason type of tool windows that are only opened directly (by their command or
/// by code), never for a reason the user can configure.
/// </summary>
public enum NoActivationReason
{
}
