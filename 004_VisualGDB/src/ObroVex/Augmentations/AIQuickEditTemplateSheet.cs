namespace ObroVex.Augmentations
{
    /// <summary>
    /// The quick-edit templates file (AIEditTemplates.xml): a tree of groups and templates.
    /// </summary>
    public class AIQuickEditTemplateSheet : ItemTree<AIQuickEditTemplateBody>
    {
    }
}
