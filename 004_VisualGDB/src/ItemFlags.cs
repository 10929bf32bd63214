/*
 * Bit flags combinable with |; each named value holds one distinct bit, and None is zero.
 */
using System;

[Flags]
public enum ItemFlags : int
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag3 = 4,
    Flag4 = 8,
    Flag5 = 16,
    Flag6 = 32,
    Flag7 = 64,
}
