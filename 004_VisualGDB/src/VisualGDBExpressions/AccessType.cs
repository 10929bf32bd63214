namespace VisualGDBExpressions
{
    /// <summary>
    /// How a member is reached: its C++ access section, or a value that comes from a call.
    /// </summary>
    public enum AccessType
    {
        NA,
        Public,
        Protected,
        Private,
        Global,
        /// <summary>
        /// A property shown through its getter.
        /// </summary>
        Getter,
        /// <summary>
        /// A value computed by calling into the target or the debugger.
        /// </summary>
        Called,
    }
}
