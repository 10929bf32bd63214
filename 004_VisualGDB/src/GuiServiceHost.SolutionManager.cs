public partial class GuiServiceHost
{
    public ISolutionManager SolutionManager => null;
}
