/// <summary>
/// Scope base type; a named scope links an outline node and a name flag.
/// </summary>
public class ScopeBase
{
    public class NamedScope : ScopeBase
    {
        public IOutlineNode Source;
        public bool HasName;
    }
}
