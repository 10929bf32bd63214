internal interface IDataSourceContext : IDataContextBase
{
    BuildTarget3 Source { get; }

    /// <summary>
    /// The loaded project's context: its settings for the active configuration and its subsystems.
    /// </summary>
    PathSegments Project { get; }

    CMakeProjectModel Target { get; }

    /// <summary>
    /// What the checks read from this context (the expander of the index locations they download).
    /// </summary>
    ProjectLoadCheckSettings Settings { get; }

    /// <summary>
    /// options defaults to MessageOptions.None.
    /// </summary>
    void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None);

    /// <summary>
    /// _Ty must have a parameterless constructor so it can be created with new().
    /// </summary>
    _Ty Create<_Ty>() where _Ty : DataSourceItem, new();
}
