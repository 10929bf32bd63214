/// <summary>
/// Three connection kinds as int values; Default, at 0, is default(ConnectionKind).
/// </summary>
public enum ConnectionKind : int
{
    Default = 0,
    Custom = 1,
    Remote = 2,
}
