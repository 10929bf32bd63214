namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A struct type with its named members.
    /// </summary>
    public interface IPinnedVariableStructType : IPinnedVariableType
    {
        IPinnedVariableStructMember LookupMember(string name, bool throwIfMissing = false);
        IPinnedVariableStructMember[] AllMembers { get; }
    }
}
