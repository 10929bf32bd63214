/// <summary>
/// One element of the bar that an advanced top-bar fix model shows above a source file
/// (IAdvancedTopBarFixModel.Controls); buttons are ITopBarButton.
/// </summary>
public interface ITopBarControl
{
}
