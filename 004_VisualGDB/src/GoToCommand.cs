/// <summary>
/// Navigation action of kind NavigationKinds.b whose Description reads Go to 'x', with x taken from
/// the target's n field.
/// </summary>
public class GoToCommand : NavigationActionBase
{
    private readonly NavigationTarget target;

    public GoToCommand(NavigationTarget target) : base(NavigationKinds.b)
    {
        this.target = target;
    }

    public override string Description
    {
        get
        {
            return string.Concat("Go to '", target.n, "'");
        }
    }
}
