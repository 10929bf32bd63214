/*
 * Plain struct holding a guideline's primary text and its details.
 */
namespace ObroVex.Augmentations
{
    public struct AIGuidelineBody
    {
        public string PrimaryText;
        public string Details;
    }
}
