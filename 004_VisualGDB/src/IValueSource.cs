/// <summary>
/// Read-only source of a current value with an integer Version and a Changed event that carries the
/// source and the change arguments.
/// </summary>
public interface IValueSource<TValue>
{
	TValue Current { get; }
	int Version { get; }
	event ArgsEventHandler<IValueSource<TValue>, ValueChangedEventArgs<TValue>> Changed;
}
