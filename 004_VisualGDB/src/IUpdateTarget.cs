/// <summary>
/// Receives either a whole model or a smaller update to apply.
/// </summary>
public interface IUpdateTarget<TModel, TSmallUpdateClass>
{
    void ApplyModel(TModel model);
    void ApplyUpdate(TSmallUpdateClass update);
}
