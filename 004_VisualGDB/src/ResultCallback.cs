/// <summary>
/// Generic delegate that takes four typed arguments and returns a value of its first type
/// parameter.
/// </summary>
public delegate _ReturnTy ResultCallback<_ReturnTy, _Arg1, _Arg2, _Arg3, _Arg4>(_Arg1 arg1, _Arg2 arg2, _Arg3 arg3, _Arg4 arg4);
