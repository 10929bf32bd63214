internal interface IDataSourceContext : IDataContextBase
{
    BuildTarget3 Source { get; }

    CMakeProjectModel Target { get; }

    /// <summary>
    /// options defaults to MessageOptions.None.
    /// </summary>
    void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None);

    /// <summary>
    /// _Ty must have a parameterless constructor so it can be created with new().
    /// </summary>
    _Ty Create<_Ty>() where _Ty : DataSourceItem, new();
}
