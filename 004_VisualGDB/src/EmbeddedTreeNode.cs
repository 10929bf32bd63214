/// <summary>
/// The base of the tree nodes of an embedded project that stand for one thing of its code model (a
/// target, a library, a placeholder shown while loading or after an error): their children are
/// made by the project's CreateNodeFor.
/// </summary>
internal abstract class EmbeddedTreeNode : SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>
{
	protected EmbeddedTreeNode(BuildSystemBase project, bool createChildren)
		: base(project, new NullSettingsSerializer(), createChildren)
	{
	}
}
