/// <summary>
/// Holds three untyped references and counts as empty only when all three are null.
/// </summary>
public class ReferenceTriple
{
    public bool IsEmpty
    {
        get
        {
            return First == null && Second == null && Third == null;
        }
    }

    public object First;
    public object Second;
    public object Third;
}
