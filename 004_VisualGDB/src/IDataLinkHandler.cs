public interface IDataLinkHandler
{
	/// <summary>
	/// Returns false when the handler no longer wants samples.
	/// </summary>
	bool OnLinkValueChanged(IValueLink link, LinkChangeArgs args);
}
