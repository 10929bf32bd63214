/// <summary>
/// Delegate type for a callback that takes five typed arguments and returns a typed result.
/// </summary>
public delegate _ReturnTy FiveArgFunction<_ReturnTy, _Arg1, _Arg2, _Arg3, _Arg4, _Arg5>(_Arg1 arg1, _Arg2 arg2, _Arg3 arg3, _Arg4 arg4, _Arg5 arg5);
