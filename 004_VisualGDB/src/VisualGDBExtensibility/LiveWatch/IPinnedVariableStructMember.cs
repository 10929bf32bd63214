namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A member of a struct type: its byte offset and size (0 when the size is unknown).
    /// </summary>
    public interface IPinnedVariableStructMember
    {
        string Name { get; }
        uint Offset { get; }
        int Size { get; }
    }
}
