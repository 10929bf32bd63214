/*
 * Maps each SymbolKind to a GeneralizedSymbolType through one switch, so callers can treat the
 * code model's many kinds as a few broad categories.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Tools;

public static class SymbolTypeExtensions
{
    /// <summary>
    /// Collapses each symbol kind into a broader category. Any kind not listed returns None.
    /// </summary>
    public static GeneralizedSymbolType ToSymbolType(this SymbolKind kind)
    {
        // Kinds without a case, such as t, v, d, b, k, g1 and the kinds numbered from 33 on
        // (Union, Destructor, Operator...), take the default and give None.
        switch (kind)
        {
            // s and x are the values of ClassTemplate and FunctionTemplate, so both template kinds
            // share one category.
            case SymbolKind.s: return GeneralizedSymbolType.Template;
            case SymbolKind.x: return GeneralizedSymbolType.Template;
            case SymbolKind.o: return GeneralizedSymbolType.Type;
            case SymbolKind.c: return GeneralizedSymbolType.Type;
            case SymbolKind.c1: return GeneralizedSymbolType.Type;
            case SymbolKind.i: return GeneralizedSymbolType.Constant;
            case SymbolKind.a1: return GeneralizedSymbolType.Typedef;
            case SymbolKind.m: return GeneralizedSymbolType.Field;
            case SymbolKind.u: return GeneralizedSymbolType.LocalVariable;
            // f is the value of StaticField, so static fields fall under Field together with m
            // (Field) and f1 (Variable).
            case SymbolKind.f: return GeneralizedSymbolType.Field;
            case SymbolKind.l: return GeneralizedSymbolType.FunctionArgument;
            // Function, Method, StaticMethod, StaticFunction, Constructor, VirtualMethod and
            // PureVirtualMethod (w, e, a, y, q, b1, g) all become Method.
            case SymbolKind.w: return GeneralizedSymbolType.Method;
            case SymbolKind.e: return GeneralizedSymbolType.Method;
            case SymbolKind.a: return GeneralizedSymbolType.Method;
            case SymbolKind.p: return GeneralizedSymbolType.LocalVariable;
            case SymbolKind.y: return GeneralizedSymbolType.Method;
            case SymbolKind.f1: return GeneralizedSymbolType.Field;
            case SymbolKind.q: return GeneralizedSymbolType.Method;
            case SymbolKind.b1: return GeneralizedSymbolType.Method;
            case SymbolKind.j: return GeneralizedSymbolType.Field;
            case SymbolKind.n: return GeneralizedSymbolType.Field;
            case SymbolKind.r: return GeneralizedSymbolType.Field;
            case SymbolKind.z: return GeneralizedSymbolType.Method;
            case SymbolKind.e1: return GeneralizedSymbolType.Namespace;
            case SymbolKind.d1: return GeneralizedSymbolType.Method;
            case SymbolKind.h: return GeneralizedSymbolType.PreprocessorMacro;
            case SymbolKind.g: return GeneralizedSymbolType.Method;
            default: return GeneralizedSymbolType.None;
        }
    }
}
