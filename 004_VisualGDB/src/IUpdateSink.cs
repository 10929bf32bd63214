/// <summary>
/// Generic sink contract that takes a model source through Apply and publishes update objects.
/// </summary>
public interface IUpdateSink<TModel, TSmallUpdateClass>
{
    void Apply(IModelSource source);
    void Publish(TSmallUpdateClass update);
}
