/*
 * Five model kind icons; Unknown is 0, so an unset field holds it.
 */
namespace ObroVex.GUI.DialogWindows
{
    public enum ModelKindIcon
    {
        Unknown,
        Local,
        Network,
        Cloud,
        Evaluation
    }
}
