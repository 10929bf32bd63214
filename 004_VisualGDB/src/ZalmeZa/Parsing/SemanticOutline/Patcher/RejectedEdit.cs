/*
 * Value pairing an edit ID with its rejection reason, compared by both fields.
 */
namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
    public record struct RejectedEdit(string EditID, string Reason);
}
