namespace ObroVex.Augmentations
{
    /// <summary>
    /// The techniques file (AITechniques.xml): a tree of groups and techniques. A request names the
    /// techniques it uses by reference.
    /// </summary>
    public class AITechniqueSheet : ItemTree<AITechniqueBody>
    {
        public class AITechniqueReference : TreeItemRecord
        {
            public AITechniqueReference()
            {
            }

            public AITechniqueReference(TreeItem src)
                : base(src)
            {
            }
        }
    }
}
