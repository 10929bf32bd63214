/// <summary>
/// Names a thread of the debugged program by its GDB thread number.
/// </summary>
public struct RegisterRef
{
    public readonly int Id;

    RegisterRef(int id)
    {
        Id = id;
    }

    public static RegisterRef FromId(int id)
    {
        return new RegisterRef(id);
    }

    public override string ToString()
    {
        return Id.ToString();
    }
}
