/*
 * Converts code-explorer symbol data into display and relation values: icons chosen from a
 * symbol's type permissions and instantiation state, relation types from access modes, and coarse
 * icon groups from symbol kinds. Each method is a standalone switch with no shared state, so the
 * methods can be called in any order. Any input value not listed in a switch falls through to a
 * None result instead of throwing. A fourth method wraps a symbol's internal ID as a single
 * definition reference.
 */
using System;
using CppProjectEngine.CodeExplorer;

public static class SymbolIconExtensions
{
    public static GlobalSymbolIcon GetSymbolIcon(this ExplorerSymbol symbol)
    {
        // The switch tests for exact equality, so a value combining several permission flags
        // matches no case and yields None.
        PermissionFlags flags = symbol.Type.Permissions;
        switch (flags)
        {
            // Each permission maps to two icon values: the first branch for instantiated symbols,
            // the second for the rest.
            case PermissionFlags.Read:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)11 : (GlobalSymbolIcon)10;
            case PermissionFlags.Write:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)14 : (GlobalSymbolIcon)15;
            case PermissionFlags.Execute:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)12 : (GlobalSymbolIcon)13;
            case PermissionFlags.Delete:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)16 : (GlobalSymbolIcon)17;
            case PermissionFlags.Create:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)18 : (GlobalSymbolIcon)19;
            case PermissionFlags.Modify:
                // The condition is negated here, so an instantiated symbol gets 2 and a
                // non-instantiated one gets 36.
                return !symbol.IsInstantiated ? (GlobalSymbolIcon)36 : (GlobalSymbolIcon)2;
            case PermissionFlags.Share:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)32 : (GlobalSymbolIcon)33;
            case PermissionFlags.Admin:
                return symbol.IsInstantiated ? (GlobalSymbolIcon)34 : (GlobalSymbolIcon)35;
            // Covers permission values not listed above, including zero.
            default:
                return GlobalSymbolIcon.None;
        }
    }

    /// <summary>
    /// Maps each access mode to the relation type of the same name.
    /// </summary>
    public static CodeExplorerRelationType ToRelationType(this AccessMode source)
    {
        switch (source)
        {
            case AccessMode.Read: return CodeExplorerRelationType.Read;
            case AccessMode.Write: return CodeExplorerRelationType.Write;
            case AccessMode.Instance: return CodeExplorerRelationType.Instance;
            case AccessMode.Pointer: return CodeExplorerRelationType.Pointer;
            case AccessMode.SmartPointer: return CodeExplorerRelationType.SmartPointer;
            case AccessMode.HeapAlloc: return CodeExplorerRelationType.HeapAlloc;
            case AccessMode.HeapFree: return CodeExplorerRelationType.HeapFree;
            case AccessMode.StackInstance: return CodeExplorerRelationType.StackInstance;

            // Any access mode without a case, such as a newly added one, becomes None.
            default: return CodeExplorerRelationType.None;
        }
    }

    /// <summary>
    /// Collapses many symbol kinds into a few icon groups, so distinct kinds can share one icon.
    /// </summary>
    public static GlobalSymbolIcon ToGlobalSymbolIcon(this SymbolKind source)
    {
        switch (source)
        {
            case SymbolKind.FunctionTemplate:
            case SymbolKind.ClassTemplate:
                return GlobalSymbolIcon.Template;
            case SymbolKind.ClassOrStruct:
            case SymbolKind.Enum:
            case SymbolKind.Union:
                return GlobalSymbolIcon.Type;
            case SymbolKind.EnumValueOrConstant:
                return GlobalSymbolIcon.Constant;
            case SymbolKind.Typedef:
                return GlobalSymbolIcon.Typedef;
            // Member, method, static and pointer kinds inside a class all get the Field icon, not
            // Method.
            case SymbolKind.ClassMember:
            case SymbolKind.ClassMethod:
            case SymbolKind.ClassMethodPure:
            case SymbolKind.ClassStaticMember:
            case SymbolKind.ClassStaticMethod:
            case SymbolKind.ClassPointer:
                return GlobalSymbolIcon.Field;
            case SymbolKind.LocalVariable:
            case SymbolKind.DefinedInstanceOfClass:
                return GlobalSymbolIcon.LocalVariable;
            case SymbolKind.FunctionArgument:
                return GlobalSymbolIcon.FunctionArgument;
            case SymbolKind.FunctionVariadic:
            // Free functions, overrides, handlers, friend methods, constructors and destructors
            // share the Method icon.
            case SymbolKind.Function:
            case SymbolKind.ClassNativeMethodOverride:
            case SymbolKind.WindowMessageHandler:
            case SymbolKind.ClassFriendMethod:
            case SymbolKind.ResourceIdHandler:
            case SymbolKind.FunctionPure:
            case SymbolKind.Constructor:
            case SymbolKind.Destructor:
                return GlobalSymbolIcon.Method;
            case SymbolKind.Namespace:
                return GlobalSymbolIcon.Namespace;
            case SymbolKind.PreprocessorMacro:
                return GlobalSymbolIcon.PreprocessorMacro;
            default:
                return GlobalSymbolIcon.None;
        }
    }

    /// <summary>
    /// Returns a one-element array holding a Definition reference built from the symbol's internal
    /// ID, with null as the third argument.
    /// </summary>
    public static SymbolReference2[] BuildSymbolReferences(this IGlobalSymbolItem symbol)
    {
        return new SymbolReference2[]{
            new SymbolReference2(symbol.GetInternalID(), ReferenceKinds.Definition, null)
        };
    }
}
