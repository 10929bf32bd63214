/// <summary>
/// Generic single-argument delegate that maps an _Arg1 to a _ReturnTy.
/// </summary>
public delegate _ReturnTy Transformer<_ReturnTy, _Arg1>(_Arg1 arg);
