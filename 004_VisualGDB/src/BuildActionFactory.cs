class BuildActionFactory : ActionFactoryBase {
    public override BuildResult Create(BuildContext msg, BuildNode reply) {
        // The cast throws InvalidCastException when the context is not a ProjectContext.
        ProjectContext data = (ProjectContext)msg;
        if (reply is CMakeServerProtocol.Message.Reply.CodeModel.Target target) {
            // Only STATIC_LIBRARY targets get their own action, with the flag set to false.
            if (target.type == "STATIC_LIBRARY")
                return new StaticLibraryAction(data, target, false);
        }
        else if (reply is ContainerNode container)
            return new ContainerAction(data, container);
        else if (reply is ReferenceNode reference)
            return new ReferenceAction(data, reference);
        // Other target types and unrecognized nodes fall through to the base factory.
        return base.Create(msg, reply);
    }
}
