/// <summary>
/// A detached copy of a reviewable edit (IReviewableEdit.CreateDetail); the changeset review does
/// not make them, and nothing reads one.
/// </summary>
public interface IReviewableEditCopy
{
}
