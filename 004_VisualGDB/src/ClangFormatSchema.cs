/// <summary>
/// The options that a clang-format configuration may hold (ClangFormatSchema.xml).
/// </summary>
public class ClangFormatSchema
{
}
