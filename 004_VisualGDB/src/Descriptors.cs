/// <summary>
/// Declares behavior-free contracts: keyed descriptors with a category, disposables with a name,
/// read-only item descriptors, an activation event source and a four-argument delegate.
/// </summary>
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
/// The type parameter is unconstrained, so any type can be the reason value handed to subscribers.
/// </summary>
public interface IActivationSource<ActivationReasonEnum>
{
    event System.Action<ActivationReasonEnum> ActivateRequested;
}

public delegate void ParameterHandler<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
