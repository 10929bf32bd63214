
/// <summary>
/// Creates a TInterface from a TArg and exposes its registry entry and label.
/// </summary>
public interface IComponentFactory<TArg, TInterface>
{
	TInterface Create(TArg arg);
	ComponentRegistrySnapshot.Component Registration { get; }
	string Label { get; }
}
