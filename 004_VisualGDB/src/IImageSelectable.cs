/// <summary>
/// A project node whose icon shows whether it is highlighted (the ESP-IDF main project node: the
/// highlighted or the default Espressif image).
/// </summary>
internal interface IImageSelectable
{
	void SetEspressifImage(bool highlighted);
}
