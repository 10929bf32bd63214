/*
 * Declares delegate types for item callbacks, three-argument functions and typed-sender event
 * handlers.
 */
using System;

public delegate void ItemCallback(CommandArgs2 args);

public delegate _ReturnTy ThreeArgFunc<_ReturnTy, _Arg1, _Arg2, _Arg3>(_Arg1 arg1, _Arg2 arg2, _Arg3 arg3);

public delegate void ArgsEventHandler<TSender, TArgs>(TSender sender, TArgs args) where TArgs : EventArgs;
