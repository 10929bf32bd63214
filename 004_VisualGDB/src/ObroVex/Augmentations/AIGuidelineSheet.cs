namespace ObroVex.Augmentations
{
    /// <summary>
    /// The guidelines file (AIGuidelines.xml): a tree of groups and guidelines. A request names the
    /// guidelines it uses by reference.
    /// </summary>
    public class AIGuidelineSheet : ItemTree<AIGuidelineBody>
    {
        public class AIGuidelineReference : TreeItemRecord
        {
            public AIGuidelineReference()
            {
            }

            public AIGuidelineReference(TreeItem src)
                : base(src)
            {
            }
        }
    }
}
