/// <summary>
/// Turns a byte array into an IColorMappable, and is named by a Label string.
/// </summary>
public interface IDecodable
{
    string Label { get; }
    IColorMappable Decode(byte[] data);
}
