/// <summary>
/// A model that the editor shows in a popup next to the caret (or a given place) until the model
/// asks it to close.
/// </summary>
public interface IPopupRequest : IPresentableModel
{
}
