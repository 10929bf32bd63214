/// <summary>
/// The function that holds a code address, as the debugger names it, and the address's offset
/// from the function's start.
/// </summary>
struct FunctionSymbol
{
    public readonly string Name;
    public readonly int Offset;

    public FunctionSymbol(string name, int offset)
    {
        Name = name;
        Offset = offset;
    }
}
