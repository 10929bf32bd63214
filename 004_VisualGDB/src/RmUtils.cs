/*
 * Declares a void callback taking two arguments whose types are chosen independently.
 */
using System.Windows.Forms;

public delegate void PairHandler<_Arg1, _Arg2>(_Arg1 first, _Arg2 second);
