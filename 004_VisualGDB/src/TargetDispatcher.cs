/// <summary>
/// Picks the build step for a model element: CMake code-model targets of type STATIC_LIBRARY,
/// binary targets and resource targets each get their own step, while null elements and everything
/// else fall through to the base route.
/// </summary>
internal class TargetDispatcher : RouteBase
{
    public override BuildStep CreateStep(GenerationContext context, ModelElement element)
    {
        // This cast runs before the null check, so a context of any other type throws even when
        // the element would go to the base route.
        ProjectGenerationContext projectContext = (ProjectGenerationContext)context;
        if (element != null)
        {
            if (element is CMakeFileApi.Message.Reply.CodeModel.Target)
            {
                CMakeFileApi.Message.Reply.CodeModel.Target target = element as CMakeFileApi.Message.Reply.CodeModel.Target;
                // Code-model targets of other types skip the later branches and go to the base
                // route.
                if (target.type == "STATIC_LIBRARY")
                    return new EspIdfComponentTarget(projectContext, target, false);
            }
            else if (element is BinaryTarget)
            {
                return new EspIdfComponentNode(projectContext, element as BinaryTarget);
            }
            else if (element is ResourceTarget)
            {
                return new LoadingPlaceholderNode(projectContext, element as ResourceTarget);
            }
        }
        return base.CreateStep(context, element);
    }
}
