/// <summary>
/// A node of a project tree that the IDE may show in its property browser (the node's properties
/// come from CreateProperties).
/// </summary>
public interface IBrowsable
{
}
