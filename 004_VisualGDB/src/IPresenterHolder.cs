/// <summary>
/// What a presenter attaches to an element of a line (LineElement.ExtensionData).
/// </summary>
public interface IPresenterHolder
{
}
