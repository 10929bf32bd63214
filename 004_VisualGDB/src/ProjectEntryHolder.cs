/// <summary>
/// Subclass of EntryBase that carries one ProjectEntry in its Source field.
/// </summary>
internal class ProjectEntryHolder : EntryBase
{
    public ProjectEntry Source;
}
