/// <summary>
/// Why a selection changed, passed along with the change (the caret moved, or a view picked the
/// node); handlers compare it with themselves to skip changes they made.
/// </summary>
public interface UpdateReason
{
}
