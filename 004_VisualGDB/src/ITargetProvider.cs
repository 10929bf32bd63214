/// <summary>
/// Option source that also exposes its targets as instruction nodes.
/// </summary>
public interface ITargetProvider : IOptionSource
{
    IInstructionNode[] Targets { get; }
}
