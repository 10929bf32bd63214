namespace VisualGDBExpressions
{
    /// <summary>
    /// The children of an expression, fetched from the debugger a range at a time.
    /// </summary>
    public interface IExpressionChildProvider
    {
        bool ChildrenAvailable { get; }

        /// <summary>
        /// The range that comes back may start later or hold fewer children than asked for.
        /// </summary>
        ExpressionChildRange QueryChildren(int firstChild, int childCount);

        /// <summary>
        /// The number of children; a provider that had to create them to count them hands them
        /// back in <paramref name="optionalChildren"/>, otherwise it is null.
        /// </summary>
        int QueryChildrenCount(out ExpressionChildRange optionalChildren);
    }
}
