/// <summary>
/// Typed setting that combines ISettingBase and INotifyChanged with a Value that can be read and
/// written.
/// </summary>
public interface ISetting<TSettingType> : ISettingBase, INotifyChanged
{
	TSettingType Value { get; set; }
}
