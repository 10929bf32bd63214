public interface ITargetProvider : IOptionSource
{
    TargetDescriptor[] Targets { get; }
}
