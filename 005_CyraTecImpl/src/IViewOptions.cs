/// <summary>
/// Marks the code-sense backend that an IDE host registers and that an edit session is asked
/// whether it belongs to; both sides compare it by reference only.
/// </summary>
public interface IViewOptions
{
}
