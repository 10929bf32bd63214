using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Interfaces.Plugins
{
    /// <summary>
    /// A kind of build file that a new project can use (its name is the kind's text): the page
    /// that configures it and the build file it creates.
    /// </summary>
    internal interface IProjectTypeDefinition2
    {
        IToolchainValidator ConfigurationPage { get; }

        /// <summary>
        /// Creates the build file of a new project named <paramref name="name"/> at
        /// <paramref name="path"/>, building a target of the given type.
        /// </summary>
        IBuildConfiguration CreateProject(IProjectEditContext context, string name, string path, ProjectTargetType targetType);
    }
}
