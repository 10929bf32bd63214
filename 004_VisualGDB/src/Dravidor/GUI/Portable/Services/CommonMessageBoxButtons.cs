namespace Dravidor.GUI.Portable.Services
{
	public enum CommonMessageBoxButtons
	{
		OK,
		OKCancel,
		AbortRetryIgnore,
		YesNoCancel,
		YesNo,
		RetryCancel,
	}
}
