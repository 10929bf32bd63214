namespace VisualGDBExpressions
{
    /// <summary>
    /// What an expression denotes, so that the views can pick an icon and a memory or code view.
    /// </summary>
    public enum DataOrCode
    {
        Data,
        Code,
        /// <summary>
        /// A function pointer that is set.
        /// </summary>
        CodeWithNonNullAddress,
        /// <summary>
        /// A node made up by the views (a group, a placeholder).
        /// </summary>
        Fake,
    }
}
