/// <summary>
/// Creates an IContextSource for a given ComponentContext and exposes an array of JSONObject
/// dictionaries.
/// </summary>
public interface IContextSource2<TContext>
{
    IContextSource<TContext> CreateContext(ComponentContext context);
    ZalmeZa.FileFormats.JSONObject.Dictionary[] Dictionaries { get; }
}
