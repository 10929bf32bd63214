/// <summary>
/// A node of the data schema that a physical tracepoint records.
/// </summary>
public abstract class SchemaNode
{
}
