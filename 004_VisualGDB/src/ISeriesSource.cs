/// <summary>
/// A graph series made for a <see cref="DataNode"/> by SeriesSourceFactory: a static array or the
/// history of a scalar.
/// </summary>
public interface ISeriesSource : ISessionHost
{
}
