/*
 * Holds a tag name and its associated text for a technique.
 */
namespace ObroVex.Augmentations
{
    public struct AITechniqueBody
    {
        public string TagName;
        public string Text;
    }
}
