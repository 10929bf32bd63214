/// <summary>
/// What a file's code sense hands out for the time that a caller works with the file's parse
/// state; disposing it ends that time.
/// </summary>
public interface IAccessContext : System.IDisposable
{
}
