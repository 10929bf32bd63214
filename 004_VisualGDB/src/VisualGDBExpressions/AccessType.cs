namespace VisualGDBExpressions
{
    /// <summary>
    /// How a member is reached: its C++ access section, or a property getter.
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
        /// A value that can be read and set but has no C++ access section (a CMake script
        /// variable of HldpDebugSession).
        /// </summary>
        ReadWrite,
    }
}
