/// <summary>
/// A vendor tool manager (ESP-IDF, PicoSDK): the SDK checkouts it knows of.
/// </summary>
public interface BuildCommand
{
	IGuiServiceClient[] GetAllSDKs();
}
