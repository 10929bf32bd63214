/// <summary>
/// Delegate type for a void callback that takes five separately typed arguments.
/// </summary>
public delegate void ActionWithFiveArgs<_Arg1, _Arg2, _Arg3, _Arg4, _Arg5>(_Arg1 arg1, _Arg2 arg2, _Arg3 arg3, _Arg4 arg4, _Arg5 arg5);
