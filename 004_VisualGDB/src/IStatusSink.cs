/// <summary>
/// The part of an editor view's content that is active now (the augmentation set the user works
/// in); the view shows it as the current selection.
/// </summary>
public interface IStatusSink
{
}
