/// <summary>
/// Tree node that reports the grid showing it and the state of its row there.
/// </summary>
public interface IChangeNotifier2
{
	IItemGrid Context { get; }

	StateSnapshot GetSnapshot(CellKind kind);
}
