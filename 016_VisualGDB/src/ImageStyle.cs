/// <summary>
/// The variant of a list image that an EnumSelection asks for through its Alternate value (the
/// focused or selected row's image); CommonControls' image list picks the matching image category.
/// </summary>
public enum ImageStyle
{
	Focused,
	Selected,
}
