/// <summary>
/// Generic delegate that takes two typed arguments and returns a value of its first type parameter.
/// </summary>
public delegate _ReturnTy Converter<_ReturnTy, _Arg1, _Arg2>(_Arg1 first, _Arg2 second);
