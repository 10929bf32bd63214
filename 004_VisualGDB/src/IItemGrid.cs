/// <summary>
/// View (grid or tree session) that shows tree nodes; nodes hand it out as their context.
/// </summary>
public interface IItemGrid
{
}
