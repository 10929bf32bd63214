public interface IKeyedDescriptor
{
    string Key { get; }
    System.Enum Category { get; }
    string Description { get; }
}

public interface INamedDisposable : System.IDisposable
{
    string Name { get; }
}

public interface IItemDescriptor
{
    int Count { get; }
    string Title { get; }
    string Path { get; }
    string Summary { get; }
    bool IsReadOnly { get; }
    string Tag { get; }
}

/// <summary>
/// TEnum is limited to value types deriving from System.Enum, so only enum types can be selected
/// here.
/// </summary>
public interface IEnumSelector<TEnum> : IOptionSource where TEnum : struct, System.Enum
{
    TEnum Value { get; }
}

public interface ITargetProvider : IOptionSource
{
    TargetDescriptor[] Targets { get; }
}

public interface IItemListProvider
{
    System.Collections.Generic.List<LogEntry2> GetItems();
}

public interface IActivationSource<ActivationReasonEnum>
{
    event System.Action<ActivationReasonEnum> ActivateRequested;
}

/// <summary>
/// A general four-argument void delegate; it carries no return value, so results must go through
/// the arguments or shared state.
/// </summary>
public delegate void ParameterHandler<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
