/// <summary>
/// The completion popup host of one text view (SessionFactoryBase.GetPopupSession hands it out;
/// CompletionSessionProvider.CompletionSession implements it).
/// </summary>
public interface IPopupSession
{
}
