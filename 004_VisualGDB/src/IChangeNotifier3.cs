/// <summary>
/// Marks a document whose content changes while it is shown (a stream or an edited source), so
/// that its views follow it.
/// </summary>
public interface IChangeNotifier3
{
}
