/// <summary>
/// Generic contract exposing a single read-only value of the target type.
/// </summary>
public interface ITargetHolder<_TargetType>
{
    _TargetType Value2 { get; }
}
