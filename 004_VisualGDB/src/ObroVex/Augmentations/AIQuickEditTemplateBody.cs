/*
 * Holds quick edit instructions together with a type filter string.
 */
namespace ObroVex.Augmentations
{
    public struct AIQuickEditTemplateBody
    {
        public AIQuickEditInstructions Instructions;
        public string TypeFilter;
    }
}
