/*
 * Icon kinds for a symbol search result, from none up to a variable declaration.
 */
namespace CppProjectEngine.Interfaces
{
    public enum SymbolFindResultIcon
    {
        None,
        Write,
        Declaration,
        Call,
        Sizeof,
        AddressOf,
        TypeConversion,
        VariableDeclaration,
    }
}
