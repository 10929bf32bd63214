/// <summary>
/// One row of a virtual row document (a row of the memory view) as its presenter lays it out.
/// </summary>
public interface ILayoutPass
{
}
