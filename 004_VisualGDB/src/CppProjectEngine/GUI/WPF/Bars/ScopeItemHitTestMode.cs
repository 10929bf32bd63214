/*
 * When scope items respond to hit tests, optionally depending on the Ctrl key.
 */
namespace CppProjectEngine.GUI.WPF.Bars
{
	public enum ScopeItemHitTestMode
	{
		Always = 0,
		Never = 1,
		WithCtrl = 2,
		WithoutCtrl = 3
	}
}
