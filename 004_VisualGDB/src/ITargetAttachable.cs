/// <summary>
/// Project writer that attaches a component entry to a target and detaches targets.
/// </summary>
internal interface ITargetAttachable<TargetType> : IProjectWriter<TargetType>
{
    void Attach(TargetType target, ComponentEntry component);

    void Detach(TargetType target);
}
