namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A variable of the program at a fixed address, with the children of its type.
    /// </summary>
    public interface IPinnedVariable
    {
        string UserFriendlyName { get; }
        ulong Address { get; }
        int Size { get; }
        PinnedVariableType Type { get; }

        IPinnedVariable[] LookupChildren(ulong address);

        /// <summary>
        /// Returns the named member of a struct variable, or null (or throws, if asked to) when it
        /// has none.
        /// </summary>
        IPinnedVariable LookupSpecificChild(string name, ulong address = 0UL, bool throwIfNotFound = false);
    }
}
