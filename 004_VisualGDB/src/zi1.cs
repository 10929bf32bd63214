/// <summary>
/// Something the native engine can parse: a set of files (mb3) or an in-memory source (s23).
/// </summary>
public interface zi1
{
}
