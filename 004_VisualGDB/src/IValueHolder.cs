/// <summary>
/// Read-only access to a single value of the type parameter.
/// </summary>
public interface IValueHolder<_Ty>
{
	_Ty Value { get; }
}
