/// <summary>
/// Contract for a reader with a count that fills text and a progress record by reference.
/// </summary>
public interface IRecordReader
{
    int Count { get; }
    void Read(ref string text, ref ProgressInfo record);
}
