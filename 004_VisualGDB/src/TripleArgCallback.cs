/// <summary>
/// Generic callback taking three independently typed arguments and returning nothing.
/// </summary>
public delegate void TripleArgCallback<_Arg1, _Arg2, _Arg3>(_Arg1 first, _Arg2 second, _Arg3 third);
