/// <summary>
/// Callback receiving a project, one of its configurations and context information.
/// </summary>
internal delegate void ProjectVisitorCallback(IProjectDescriptor project, ProjectConfiguration configuration, IContextInfo context);
