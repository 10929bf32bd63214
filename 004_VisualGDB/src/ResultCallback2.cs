/// <summary>
/// Delegate type for a callback that takes no arguments and returns a typed result.
/// </summary>
public delegate _ReturnTy ResultCallback2<_ReturnTy>();
