/*
 * Bit flags where Flag0 is the empty set and Flag1 and Flag2 combine to 3.
 */
using System;

[Flags]
public enum ExtensionFlags
{
  Flag0 = 0,
  Flag1 = 1,
  Flag2 = 2,
}
