/// <summary>
/// The properties that the package keeps with an open document (DocumentTracker.OpenDocument2.Properties).
/// </summary>
public class DocumentPropertyBag
{
}
