/// <summary>
/// Routes tree commands for a build target to the shared command registry.
/// </summary>
class ValueEditorNode : CommandHandlerBase<BuildSystemBase, BuildTarget2>
{
    public ValueEditorNode(BuildSystemBase owner, BuildTarget2 target, string name = null, ProjectTreeCommand? commandId = null) : base(owner, target, name)
    {
        // Without a command id, the base class keeps its own command value.
        if (commandId.HasValue)
            CommandGroupId = commandId.Value;
    }

    public override bool? GetCommandState(object obj)
    {
        if (obj is CommandGroup)
        {
            // The primary group is always reported as enabled; other groups fall through to the
            // base.
            if ((CommandGroup)obj == CommandGroup.Primary)
                return true;
        }
        else if (obj is ProjectTreeCommand)
            return Project.GetCapability((ProjectTreeCommand)obj, Target, StartingPath);
        return base.GetCommandState(obj);
    }

    public override void ExecuteCommand(ICommandSource args, object value)
    {
        if (value is CommandGroup)
        {
            // Only the primary group runs the default command (the project's selected debugger
            // setup, as its custom shortcuts default to); the base handler still runs afterwards.
            if ((CommandGroup)value == CommandGroup.Primary)
                Project.StartSelectedDebuggerSetup();
        }
        else if (value is ProjectTreeCommand)
            Project.ExecuteCommand((ProjectTreeCommand)value, Target, StartingPath);
        base.ExecuteCommand(args, value);
    }
}
