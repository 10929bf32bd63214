using CppProjectEngine.Interfaces;

/// <summary>
/// Builds a CodeSenseProjectBase for a project from an options context and a profile.
/// </summary>
internal interface ICodeSenseProvider
{
  CodeSenseProjectBase GetCodeSense(ProjectHandle project, ProjectOptionsContext context, CodeSenseProfile profile);
}
