/// <summary>
/// The kind of a source line; members start at 1, so zero names none.
/// </summary>
public enum LineKind
{
    Code = 1,
    Comment = 2,
    Preprocessor = 3,
    Blank = 4,
    Mixed = 5,
}
